using System.Data.Common;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using Npgsql;
using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Data;

/// <summary>
/// <see cref="IModuleDb"/> on Dapper over SQLite or PostgreSQL. Each call opens its own pooled
/// connection; multi-statement scripts run as given. Dapper expands <c>IN @List</c> on SQLite but
/// passes the list as one array to Npgsql, so on PostgreSQL it is written <c>= ANY(@List)</c>.
/// </summary>
public sealed partial class ModuleDb : IModuleDb
{
    private readonly string _connectionString;

    public ModuleDb(bool isPostgres, string connectionString)
    {
        IsPostgres = isPostgres;
        _connectionString = connectionString;
    }

    /// <summary>
    /// True on PostgreSQL, false on SQLite; the migration runner picks the script by it.
    /// </summary>
    public bool IsPostgres { get; }

    /// <summary>
    /// Reads <c>Database:Provider</c> (<c>sqlite</c>, the default, or <c>postgres</c>) and
    /// <c>Database:ConnectionString</c>. Without a connection string SQLite uses
    /// <c>obmelor.db</c> in <paramref name="dataDirectory"/>; foreign keys are always on.
    /// </summary>
    public static ModuleDb FromConfiguration(IConfiguration configuration, string dataDirectory)
    {
        var provider = configuration["Database:Provider"] ?? "sqlite";
        var connectionString = configuration["Database:ConnectionString"];
        if (string.Equals(provider, "postgres", StringComparison.OrdinalIgnoreCase))
            return new ModuleDb(true, !string.IsNullOrWhiteSpace(connectionString) ? connectionString : throw new InvalidOperationException("Database:ConnectionString is required for postgres."));
        if (!string.Equals(provider, "sqlite", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Unknown Database:Provider '{provider}' (sqlite or postgres).");

        var builder = new SqliteConnectionStringBuilder(string.IsNullOrWhiteSpace(connectionString)
            ? $"Data Source={Path.Combine(dataDirectory, "obmelor.db")}"
            : connectionString)
        {
            ForeignKeys = true
        };
        return new ModuleDb(false, builder.ToString());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, object? param, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        var rows = await connection.QueryAsync<T>(new CommandDefinition(ForEngine(sql), param, cancellationToken: ct));
        return rows.AsList();
    }

    /// <inheritdoc />
    public async Task<int> ExecuteAsync(string sql, object? param, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        return await connection.ExecuteAsync(new CommandDefinition(ForEngine(sql), param, cancellationToken: ct));
    }

    /// <inheritdoc />
    public async Task ExecuteInTransactionAsync(IReadOnlyList<ModuleDbCommand> commands, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        foreach (var command in commands)
            await connection.ExecuteAsync(new CommandDefinition(ForEngine(command.Sql), command.Parameters, transaction, cancellationToken: ct));
        await transaction.CommitAsync(ct);
    }

    private string ForEngine(string sql) =>
        IsPostgres ? InList().Replace(sql, m => m.Groups[1].Success ? $"<> ALL({m.Groups[2].Value})" : $"= ANY({m.Groups[2].Value})") : sql;

    [GeneratedRegex(@"\b(NOT\s+)?IN\s+(@\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex InList();

    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        DbConnection connection = IsPostgres ? new NpgsqlConnection(_connectionString) : new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);
        return connection;
    }
}

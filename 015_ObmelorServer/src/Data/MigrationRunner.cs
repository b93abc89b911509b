/*
 * Brings the schema up to date by switching SQLite to write-ahead logging and creating the host
 * tables if they are missing. It then applies, in source and migration order, the engine-specific
 * script of each migration not yet recorded. Applied ids are read once into a set, which also
 * tracks the ids applied during the run.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Data;

/// <summary>
/// Creates the host's own tables, then runs every module migration whose id is not yet in
/// <c>MigrationHistory</c>, each in one transaction together with its history row.
/// </summary>
public sealed class MigrationRunner
{
    /// <summary>
    /// The host tables, valid on both engines. <c>Agents.Id</c> is TEXT holding
    /// <c>Guid.ToString()</c>, as the modules' foreign keys expect.
    /// </summary>
    private const string HostTables = """
        CREATE TABLE IF NOT EXISTS Agents (
            Id TEXT NOT NULL PRIMARY KEY,
            Hostname TEXT NOT NULL,
            OperatingSystem TEXT NOT NULL,
            Tags TEXT NOT NULL DEFAULT '',
            FirstSeen TEXT NOT NULL,
            LastSeen TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS MigrationHistory (
            Id TEXT NOT NULL PRIMARY KEY,
            AppliedAt TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS Credentials (
            Id TEXT NOT NULL PRIMARY KEY,
            Name TEXT NOT NULL UNIQUE,
            Description TEXT NULL,
            ProtectedValue TEXT NOT NULL,
            CreatedBy TEXT NULL,
            CreatedAt TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS ScheduledJobs (
            Id TEXT NOT NULL PRIMARY KEY,
            Name TEXT NOT NULL,
            ActionType TEXT NOT NULL,
            CronExpression TEXT NOT NULL,
            Enabled INTEGER NOT NULL DEFAULT 1,
            CreatedAt TEXT NOT NULL,
            LastRunAt TEXT NULL,
            LastResult TEXT NULL
        );
        """;

    private readonly ModuleDb _db;
    private readonly IEnumerable<IModuleMigrationSource> _sources;
    private readonly ILogger<MigrationRunner> _logger;

    public MigrationRunner(ModuleDb db, IEnumerable<IModuleMigrationSource> sources, ILogger<MigrationRunner> logger)
    {
        _db = db;
        _sources = sources;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        if (!_db.IsPostgres)
            await _db.QueryAsync<string>("PRAGMA journal_mode=WAL;", null, ct);
        // CREATE TABLE IF NOT EXISTS lets this run on every call. It leaves an existing table as
        // it is, even if its columns differ.
        await _db.ExecuteAsync(HostTables, null, ct);

        // Ids are compared ordinally, so "M1" and "m1" count as different migrations.
        var applied = (await _db.QueryAsync<string>("SELECT Id FROM MigrationHistory", null, ct)).ToHashSet(StringComparer.Ordinal);
        foreach (var source in _sources)
        {
            foreach (var migration in source.GetMigrations())
            {
                // Add returns false for an id that is already recorded or was seen earlier in this
                // run. A duplicate id, within or across modules, is therefore applied only once,
                // by the first source that lists it.
                if (!applied.Add(migration.Id))
                    continue;
                _logger.LogInformation("Applying migration {MigrationId} of module {ModuleId}", migration.Id, source.ModuleId);
                // The script and its history row commit together. If the script throws, no history
                // row is written, the exception ends the run, and the migration is tried again on
                // the next run.
                await _db.ExecuteInTransactionAsync(
                [
                    new(_db.IsPostgres ? migration.PostgresSql : migration.SqliteSql, null),
                    new("INSERT INTO MigrationHistory (Id, AppliedAt) VALUES (@Id, @AppliedAt)", new { migration.Id, AppliedAt = DateTime.UtcNow.ToString("O") })
                ], ct);
            }
        }
    }
}

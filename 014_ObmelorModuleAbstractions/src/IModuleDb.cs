namespace Obmelor.Module.Abstractions;

/// <summary>
/// The host database. SQL is written to run on SQLite and PostgreSQL; parameters are the
/// properties of an anonymous object, and <c>IN @List</c> expands a list.
/// </summary>
public interface IModuleDb
{
    Task<IReadOnlyList<T>> QueryAsync<T>(string sql, object? param = null, CancellationToken ct = default);

    /// <summary>Runs a statement and returns the number of rows it touched.</summary>
    Task<int> ExecuteAsync(string sql, object? param = null, CancellationToken ct = default);

    /// <summary>Runs the commands in order in one transaction.</summary>
    Task ExecuteInTransactionAsync(IReadOnlyList<ModuleDbCommand> commands, CancellationToken ct = default);
}

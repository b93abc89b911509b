namespace Obmelor.Module.Abstractions;

/// <summary>
/// One statement of a transaction run by <see cref="IModuleDb.ExecuteInTransactionAsync"/>.
/// </summary>
public sealed record ModuleDbCommand(string Sql, object? Parameters);

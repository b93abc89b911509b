namespace Obmelor.Module.Abstractions;

/// <summary>
/// One migration, with a script for each database engine.
/// </summary>
/// <param name="Id">Unique id, e.g. "MOD_power_001_Initial".</param>
public sealed record ModuleMigration(string Id, string SqliteSql, string PostgresSql);

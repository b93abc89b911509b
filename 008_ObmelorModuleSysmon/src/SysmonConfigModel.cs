namespace Obmelor.Module.Sysmon;

/// <summary>A parsed configuration for display: its schema version and its filter blocks.</summary>
public sealed record SysmonConfigModel(string? SchemaVersion, IReadOnlyList<SysmonFilterModel> Filters);

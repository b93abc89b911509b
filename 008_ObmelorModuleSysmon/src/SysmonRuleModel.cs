namespace Obmelor.Module.Sysmon;

/// <summary>First-level rule element (inside a filter or group).</summary>
public sealed record SysmonRuleModel(
    string NodeId,
    string Name,
    string GroupRelation,
    IReadOnlyList<SysmonConditionModel> Conditions,
    int Line);

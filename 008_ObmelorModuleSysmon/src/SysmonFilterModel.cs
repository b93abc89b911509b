namespace Obmelor.Module.Sysmon;

/// <summary>A filter block, possibly inside a GroupNode.</summary>
public sealed record SysmonFilterModel(
    string NodeId,
    string? RuleGroupNodeId,
    string? GroupName,
    string GroupRelation,
    string OnMatch,
    IReadOnlyList<SysmonConditionModel> Conditions,
    IReadOnlyList<SysmonRuleModel> Rules,
    int Line);

namespace Obmelor.Module.Sysmon;

/// <summary>A single condition row of a filter.</summary>
/// <param name="NodeId">Node id used to address the condition when editing.</param>
/// <param name="Field">Field name.</param>
/// <param name="Operator">Match operator.</param>
/// <param name="Value">The value to match.</param>
/// <param name="Line">Source line of the condition.</param>
public sealed record SysmonConditionModel(string NodeId, string Field, string Operator, string Value, int Line);

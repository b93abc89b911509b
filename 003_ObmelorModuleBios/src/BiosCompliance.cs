/*
 * Rolls BIOS compliance up from settings to agents, agents to vendor/model groups, and groups to
 * the fleet. Every count is a property that re-runs a LINQ count or sum over its child list on
 * each read, so nothing is cached and results follow the list's current contents.
 */
namespace Obmelor.Module.Bios;

/// <summary>Compliance rollups. Computed, never stored.</summary>

public sealed record BiosAgentCompliance(
    Guid AgentId, string Hostname, BiosComplianceState State,
    string? Vendor, string? Manufacturer, string? Model, string? BiosVersion,
    string? Reason, DateTime? CollectedAt, BiosBaselineRef? Baseline,
    IReadOnlyList<BiosSettingEvaluation> Settings)
{
    /// <summary>
    /// Tallies setting evaluations by state; a setting in any other state is counted by none of
    /// these three.
    /// </summary>
    public int CompliantCount => Settings.Count(s => s.State == BiosSettingState.Compliant);
    public int DriftedCount => Settings.Count(s => s.State == BiosSettingState.Drifted);
    public int NotApplicableCount => Settings.Count(s => s.State == BiosSettingState.NotApplicable);
}

public sealed record BiosModelCompliance(
    string Vendor, string Model, BiosBaselineRef? Baseline,
    IReadOnlyList<BiosAgentCompliance> Agents)
{
    /// <summary>
    /// AgentCount includes every listed agent, while each state count below covers only agents in
    /// exactly that state.
    /// </summary>
    public int AgentCount => Agents.Count;
    public int Compliant => Agents.Count(a => a.State == BiosComplianceState.Compliant);
    public int Drifted => Agents.Count(a => a.State == BiosComplianceState.Drifted);
    public int Unknown => Agents.Count(a => a.State == BiosComplianceState.Unknown);
    public int NotSupported => Agents.Count(a => a.State == BiosComplianceState.NotSupported);
    public int NoBaseline => Agents.Count(a => a.State == BiosComplianceState.NoBaseline);
}

/// <summary>
/// Fleet totals are sums of the model counts. CompliancePercent example: Compliant 3 and Drifted 1
/// give 3*100.0/4 = 75.0, rounded to one decimal; when both are zero it returns null instead of
/// dividing by zero.
/// </summary>
public sealed record BiosFleetCompliance(
    DateTime EvaluatedAt, int BaselineCount, int ModelCount,
    IReadOnlyList<BiosModelCompliance> Models)
{
    public int Compliant => Models.Sum(m => m.Compliant);
    public int Drifted => Models.Sum(m => m.Drifted);
    public int Unknown => Models.Sum(m => m.Unknown);
    public int NotSupported => Models.Sum(m => m.NotSupported);
    public int NoBaseline => Models.Sum(m => m.NoBaseline);

    /// <summary>Compliance over the agents we actually know about (Compliant+Drifted);
    /// Unknown/NotSupported are excluded so the rate stays honest.</summary>
    public double? CompliancePercent =>
        (Compliant + Drifted) == 0 ? null : Math.Round(Compliant * 100.0 / (Compliant + Drifted), 1);
}

/// <summary>A baseline with its current compliance counts.</summary>
public sealed record BiosBaselineSummary(
    BiosBaseline Baseline, int Agents, int Compliant, int Drifted, int Unknown);

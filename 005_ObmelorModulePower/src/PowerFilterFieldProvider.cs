using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Power;

/// <summary>
/// Shader filters on agent power state. Evaluated purely from the stored
/// reported state and the assignment table - never via the module's own query
/// endpoints, which re-check <c>power.view</c> and would throw for a shader's
/// author.
/// </summary>
public sealed class PowerFilterFieldProvider : IAgentFilterFieldProvider
{
    // Worst wins when one machine has several settings, so "DriftState = Drift"
    // catches a machine that also has not-capable settings.
    private static readonly PowerDriftState[] WorstFirst =
    [
        PowerDriftState.Failed,
        PowerDriftState.Drift,
        PowerDriftState.NotCapable,
        PowerDriftState.PolicyManaged,
        PowerDriftState.NotReportedSince,
        PowerDriftState.NotReported,
        PowerDriftState.Unmanaged,
        PowerDriftState.InSync,
    ];

    private readonly IPowerReportedStateStore _reported;
    private readonly IServiceProvider _services;

    public PowerFilterFieldProvider(IPowerReportedStateStore reported, IServiceProvider services)
    {
        _reported = reported;
        _services = services;
    }

    public string ModuleId => "power";

    public IReadOnlyList<ModuleFilterField> Fields { get; } =
    [
        new ModuleFilterField("DriftState", "Power.Field.DriftState", ModuleFilterValueType.Enum,
            Enum.GetNames<PowerDriftState>()),
        new ModuleFilterField("Managed", "Power.Field.Managed", ModuleFilterValueType.Bool),
        new ModuleFilterField("HasBattery", "Power.Field.HasBattery", ModuleFilterValueType.Bool),
        new ModuleFilterField("PolicyName", "Power.Field.PolicyName", ModuleFilterValueType.String),
    ];

    public static PowerDriftState Worst(IEnumerable<PowerDriftState> states)
    {
        // Starts at InSync, the last entry, so an empty sequence returns InSync.
        var worst = WorstFirst.Length - 1;
        foreach (var s in states)
        {
            var index = Array.IndexOf(WorstFirst, s);
            // A state missing from WorstFirst gives index -1 and is ignored rather than ranked.
            if (index >= 0 && index < worst)
                worst = index;
        }
        return WorstFirst[worst];
    }

    public async Task<IReadOnlyDictionary<Guid, string?>> GetValuesAsync(
        string field,
        IReadOnlyCollection<Guid> agentIds,
        CancellationToken ct)
    {
        var result = new Dictionary<Guid, string?>(agentIds.Count);
        // Nothing to look up, so neither store is queried.
        if (agentIds.Count == 0) return result;

        // Each field loads only the data it reads; the other source becomes an empty map, so its
        // lookups below give null or Unmanaged.
        var reported = field is "DriftState" or "HasBattery"
            ? await _reported.GetManyAsync(agentIds, ct)
            : new Dictionary<Guid, PowerReportedState>();

        // Resolved on each call rather than injected, which keeps the resolver out of this
        // provider's constructor.
        var effectives = field is "DriftState" or "Managed" or "PolicyName"
            ? await _services.GetRequiredService<IPowerPolicyResolver>().ResolveManyAsync(agentIds, ct)
            : new Dictionary<Guid, PowerEffectivePolicy>();

        foreach (var id in agentIds)
        {
            var state = reported.GetValueOrDefault(id);
            var effective = effectives.GetValueOrDefault(id) ?? PowerEffectivePolicy.Unmanaged;

            // An unknown field name gives null for every agent instead of throwing.
            result[id] = field switch
            {
                "DriftState" => DriftState(id, state, effective).ToString(),
                "Managed" => Bool(effective.IsManaged),
                "HasBattery" => Bool(state?.HasBattery == true),
                "PolicyName" => effective.Policy?.Name,
                _ => null,
            };
        }

        return result;
    }

    /// <summary>
    /// Worst per-setting state after recomputing each one against the current
    /// policy, exactly as the Power page shows it - never against the rollup
    /// stored at report time, which goes stale whenever assignments change.
    /// </summary>
    private static PowerDriftState DriftState(Guid agentId, PowerReportedState? reported, PowerEffectivePolicy effective)
    {
        var settings = PowerReportedView.Build(agentId, reported, effective).Settings;
        // With no per-setting rows, a machine that never reported shows NotReported; one that did
        // report shows Unmanaged.
        return settings.Count is 0
            ? (reported is null ? PowerDriftState.NotReported : PowerDriftState.Unmanaged)
            : Worst(settings.Select(r => r.State));
    }

    private static string Bool(bool b) => b ? "true" : "false";
}

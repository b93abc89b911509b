using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>
/// Builds the compliance views from stored agent state and the baselines: each agent against the
/// baseline for its hardware model, and the fleet grouped by model.
/// </summary>
public sealed class BiosComplianceService(IBiosStore store, IBiosBaselineStore baselines, IModuleHost host)
{
    private readonly IBiosBaselineStore _baselines = baselines;

    /// <summary>One agent's standing.</summary>
    public async Task<BiosAgentCompliance?> GetAgentAsync(Guid agentId, CancellationToken ct = default)
        => (await GetManyAsync([agentId], ct)).GetValueOrDefault(agentId);

    /// <summary>Every agent's standing, keyed by agent.</summary>
    public async Task<IReadOnlyDictionary<Guid, BiosAgentCompliance>> GetManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default)
    {
        var result = new Dictionary<Guid, BiosAgentCompliance>();
        if (agentIds.Count == 0)
        {
            return result;
        }

        // Only agents the host returns are evaluated, so an unknown id yields no entry and
        // GetAgentAsync returns null for it.
        var agents = await host.GetAgentsAsync(agentIds, ct);

        // Everything the evaluation needs, fetched once - not once per agent.
        var states = (await store.GetAgentSummariesAsync(agentIds, ct)).ToDictionary(s => s.AgentId);
        var baselines = await _baselines.GetAllAsync(ct);
        var values = await ValuesAsync(agentIds, baselines, ct);

        foreach (var agent in agents)
        {
            // An agent the host no longer knows is left out of the result, so callers must not
            // assume every requested id has an entry.
            result[agent.AgentId] = Evaluate(agent.AgentId, agent.Hostname, IsWindows(agent),
                states.GetValueOrDefault(agent.AgentId), baselines, values);
        }

        return result;
    }

    /// <summary>The whole fleet, grouped by hardware model.</summary>
    public async Task<BiosFleetCompliance> GetFleetAsync(CancellationToken ct = default)
    {
        var states = await store.GetAgentSummariesAsync(null, ct);
        var baselines = await _baselines.GetAllAsync(ct);

        // Every agent, even an unsupported one, so the roll-up adds up to the fleet.
        var agents = (await host.GetAgentsAsync(states.Select(s => s.AgentId).ToList(), ct))
            .ToDictionary(a => a.AgentId);

        var values = await ValuesAsync(null, baselines, ct);

        // An agent with stored state that the host does not return is dropped, so it counts in no
        // model.
        var evaluated = states
            .Where(s => agents.ContainsKey(s.AgentId))
            .Select(s => Evaluate(s.AgentId, agents[s.AgentId].Hostname, IsWindows(agents[s.AgentId]), s,
                baselines, values))
            .ToList();

        // Unsupported agents and agents with no vendor group under the manufacturer, since no
        // vendor is matched against a baseline for them; an agent with neither lands under an
        // empty vendor.
        var models = evaluated
            .GroupBy(a => a.State == BiosComplianceState.NotSupported || a.Vendor is null
                ? (Vendor: a.Manufacturer ?? a.Vendor ?? "", Model: a.Model ?? "(unknown)")
                : (Vendor: a.Vendor, Model: a.Model ?? "(unknown)"))
            .Select(g => new BiosModelCompliance(
                g.Key.Vendor, g.Key.Model, g.Select(a => a.Baseline).FirstOrDefault(b => b is not null),
                g.OrderBy(a => a.Hostname, StringComparer.OrdinalIgnoreCase).ToList()))
            .OrderByDescending(m => m.Drifted)
            .ThenByDescending(m => m.AgentCount)
            .ThenBy(m => m.Model, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The second count is the number of models the store knows, which can differ from the
        // number of groups built here.
        return new BiosFleetCompliance(DateTime.Now, baselines.Count, (await store.GetModelsAsync(ct)).Count, models);
    }

    /// <summary>Every baseline, with its agent count and how those agents stand against it.</summary>
    public async Task<IReadOnlyList<BiosBaselineSummary>> GetBaselineSummariesAsync(CancellationToken ct = default)
    {
        var fleet = await GetFleetAsync(ct);

        return await GetBaselineSummariesAsync(fleet, ct);
    }

    /// <summary>
    /// The baselines, counted against a fleet this service has already built - so a page that
    /// needs both does not evaluate every agent twice.
    /// </summary>
    public async Task<IReadOnlyList<BiosBaselineSummary>> GetBaselineSummariesAsync(BiosFleetCompliance fleet,
        CancellationToken ct = default)
    {
        // Agents with no baseline are left out, so a baseline's counts cover only agents matched
        // to it; a baseline matched by no agent gets an empty group and zero counts.
        var agents = fleet.Models
            .SelectMany(m => m.Agents)
            .Where(a => a.Baseline is not null)
            .ToLookup(a => a.Baseline!.Id);

        // Baselines are read again rather than taken from the fleet, so a baseline changed since
        // the fleet was built is counted against the older matches.
        return (await _baselines.GetAllAsync(ct))
            .Select(b => new BiosBaselineSummary(b, agents[b.Id].Count(),
                agents[b.Id].Count(a => a.State == BiosComplianceState.Compliant),
                agents[b.Id].Count(a => a.State == BiosComplianceState.Drifted),
                agents[b.Id].Count(a => a.State == BiosComplianceState.Unknown)))
            .ToList();
    }

    /// <summary>Only the settings some enabled baseline actually holds are worth fetching.</summary>
    private async Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, BiosCurrentValue>>> ValuesAsync(
        IReadOnlyCollection<Guid>? agentIds, IReadOnlyList<BiosBaseline> baselines, CancellationToken ct)
    {
        // Setting names are compared case-sensitively.
        var settings = baselines.Where(b => b.Enabled).SelectMany(b => b.Settings.Keys)
            .Distinct(StringComparer.Ordinal).ToList();

        // With no enabled baseline holding any setting, the store is not queried and every agent
        // evaluates against an empty set.
        return settings.Count == 0
            ? new Dictionary<Guid, IReadOnlyDictionary<string, BiosCurrentValue>>()
            : await store.GetValuesAsync(agentIds, settings, ct);
    }

    private static BiosAgentCompliance Evaluate(Guid agentId, string hostname, bool windows,
        BiosAgentSummary? state, IReadOnlyList<BiosBaseline> baselines,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, BiosCurrentValue>> values)
    {
        // No baseline is looked up for a non-Windows agent, an agent that never reported or one
        // whose hardware reported no support; Roll then names the standing from the status alone.
        var baseline = windows && state is not null && state.Status != BiosReportStatus.NotSupported
            ? BiosEvaluator.Match(baselines, state.Vendor, state.Model)
            : null;

        // An agent whose last report failed still lists every baseline setting, all not
        // applicable, so the page can show what would be checked.
        var rows = baseline is not null
            ? state!.Status == BiosReportStatus.Error
                ? baseline.Settings.Select(s => new BiosSettingEvaluation(s.Key, null, s.Value, BiosSettingState.NotApplicable)).ToList()
                : BiosEvaluator.Evaluate(baseline, values.GetValueOrDefault(agentId) ?? new Dictionary<string, BiosCurrentValue>())
            : [];

        return new BiosAgentCompliance(agentId, hostname,
            BiosEvaluator.Roll(windows, state?.Status, baseline, rows), state?.Vendor, state?.Manufacturer,
            state?.Model, state?.BiosVersion, windows ? state?.Reason : BiosAgentViews.WindowsOnlyReason,
            state?.CollectedAt, baseline is null ? null : new BiosBaselineRef(baseline.Id, baseline.Name, baseline.ModelMatch),
            rows);
    }

    private static bool IsWindows(ModuleAgentInfo agent)
        => ModuleOsSupport.Supports(BiosModule.SupportedOs, ModuleOsSupport.Parse(agent.OperatingSystem));
}

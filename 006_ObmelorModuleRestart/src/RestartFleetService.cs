using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>The Restart tab's read model: the whole queue, cut down to what one view needs.</summary>
public sealed class RestartFleetService(
    IRestartAgentStateStore states,
    IRestartPolicyStore policies,
    IModuleHost host) : IRestartFleetService
{
    /// <summary>
    /// The fleet-wide count tiles, in display order: the queue states, the windows an agent
    /// sits in, then the settled states (needs attention next to restarted so a broken boot
    /// and a clean one sit side by side).
    /// </summary>
    public static readonly RestartState[] Tiles =
    [
        RestartState.Pending, RestartState.Scheduled, RestartState.NeedsApproval,
        RestartState.Prompting, RestartState.Held, RestartState.Deferred, RestartState.Enforcing,
        RestartState.NeedsAttention,
        RestartState.Restarted,
    ];

    /// <summary>
    /// <c>true</c> for a row the fleet list should show: the agent reports a pending restart,
    /// or its state is not a settled one (idle, nothing pending, done, unmanaged, unknown).
    /// </summary>
    public static bool IsWaiting(RestartAgentStateRecord s) =>
        s.Pending || s.State is not (RestartState.Idle or RestartState.Restarted or RestartState.NoPending
            or RestartState.Completed or RestartState.NotManaged or RestartState.Unknown);

    /// <summary>
    /// Builds the view from one snapshot of all agent states, so counts, rows and holds agree with
    /// each other.
    /// </summary>
    public async Task<RestartFleetView> GetAsync(CancellationToken ct)
    {
        var all = await states.GetAllAsync(ct);
        // Every state name is seeded with zero so Counts stays complete even for states no agent
        // is in.
        var counts = Enum.GetNames<RestartState>().ToDictionary(n => n, _ => 0);
        foreach (var s in all)
            counts[s.State.ToString()]++;

        var waiting = all.Where(IsWaiting).ToList();
        // With nothing waiting, the host lookup is skipped and an empty map stands in.
        var agents = waiting.Count == 0
            ? new Dictionary<Guid, ModuleAgentInfo>()
            : (await host.GetAgentsAsync(waiting.Select(s => s.AgentId).ToList(), ct))
                .ToDictionary(a => a.AgentId);
        var policyList = await policies.GetPoliciesAsync(ct);
        var names = policyList.ToDictionary(p => p.Id, p => p.Name);

        // Waiting agents the host returns no details for are left out of the list, though they
        // still count in the tiles.
        var rows = waiting
            .Where(s => agents.ContainsKey(s.AgentId))
            .Select(s =>
            {
                var a = agents[s.AgentId];
                // A policy name is shown only for a held agent whose policy id is known; an
                // unknown id gives null.
                var policyName = s.Held == true && s.PolicyId is long pid ? names.GetValueOrDefault(pid) : null;
                return new RestartFleetRow(
                    s.AgentId, a.Hostname, a.OperatingSystem, a.IsOnline,
                    s.State, s.PendingSince, s.Reasons,
                    s.Held == true ? s.PolicyId : null, policyName,
                    s.HeldByAnotherServer ? s.HeldBy : null,
                    s.RestartAt, s.SnoozesUsed, s.LastBootTime, s.Detail,
                    s.NextScheduledRestart);
            })
            // Longest wait first; rows with no pending anchor cannot compute a wait at all
            // and belong at the bottom rather than being dropped.
            .OrderBy(r => r.PendingSince ?? DateTimeOffset.MaxValue)
            .ThenBy(r => r.Hostname, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Counted over all agents, not just listed rows, so a held agent missing from the host
        // still adds to its policy.
        var holding = all.Where(s => s.Held == true && s.PolicyId is not null)
            .GroupBy(s => s.PolicyId!.Value)
            .ToDictionary(g => g.Key, g => g.Count());

        // The 24-hour window ends at the current local time.
        var since24h = await states.CountRestartedSinceAsync(DateTimeOffset.Now.AddHours(-24), ct);
        return new RestartFleetView(counts, since24h, rows) { HoldingByPolicy = holding };
    }
}

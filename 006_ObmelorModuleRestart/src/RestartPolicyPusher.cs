using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>
/// The effective policy of an agent: the result of resolving the assignments' precedence against the agent's targets --
/// which configuration an agent runs with, never a statement about what it is currently doing.
/// </summary>
public sealed record RestartEffectivePolicy(RestartPolicyRecord? Policy, RestartAssignment? Assignment)
{
    /// <summary>No enabled policy resolved: the agent is unmanaged.</summary>
    public static readonly RestartEffectivePolicy Unmanaged = new(null, null);

    /// <summary>Whether a policy applies at all.</summary>
    public bool IsManaged => Policy is not null;
}

/// <summary>
/// The effective-policy resolver: per agent, the enabled policy of the first assignment in priority order whose target is, or
/// contains, the agent. Collections and tags are host state, so the membership question is asked through
/// <see cref="IModuleHost.IsAgentInGroupAsync"/> and <see cref="IModuleHost.GetAgentGroupMembersAsync"/>.
/// </summary>
public sealed class RestartPolicyResolver(IRestartPolicyStore store, IModuleHost host) : IRestartPolicyResolver
{
    /// <summary>One pass over the policies and assignments for a whole machine set.</summary>
    public async Task<IReadOnlyDictionary<Guid, RestartEffectivePolicy>> ResolveManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        // Everyone defaults to unmanaged; a machine that matches no assignment with an enabled policy stays that way.
        var effective = agentIds.Distinct().ToDictionary(id => id, _ => RestartEffectivePolicy.Unmanaged);
        // An empty or all-duplicate input returns before touching the store.
        if (effective.Count == 0) return effective;

        var assignments = await store.GetAssignmentsAsync(ct);
        // With no assignments, every machine stays unmanaged and the policies are never loaded.
        if (assignments.Count == 0) return effective;

        // ToDictionary throws on a duplicate policy Id, so the store must return unique ids.
        var policies = (await store.GetPoliciesAsync(ct)).ToDictionary(p => p.Id);
        var pending = new HashSet<Guid>(effective.Keys);
        // A lower Priority value wins. Once an agent is matched it leaves the pending set, so a
        // later assignment cannot override it.
        foreach (var a in assignments.OrderBy(a => a.Priority))
        {
            // Stops early once every agent is resolved, which saves group lookups for the
            // remaining assignments.
            if (pending.Count == 0) break;
            // An assignment whose policy is missing or disabled is skipped, not treated as a
            // match. The agent falls through to the next assignment.
            if (!policies.TryGetValue(a.PolicyId, out var policy) || !policy.Enabled) continue;
            // A group's member set is asked ONCE per assignment rather than once per agent.
            foreach (var id in await MatchedAsync(a, pending, ct))
            {
                // The matching assignment is kept alongside the policy so that a caller can tell
                // which target made the agent managed.
                effective[id] = new RestartEffectivePolicy(policy, a);
                pending.Remove(id);
            }
        }
        return effective;
    }

    /// <summary>
    /// The pending agents one assignment targets. An agent assignment targets one machine (is <i>that machine</i> pending?); a
    /// collection/tag assignment names a group (<i>which pending machines belong to it</i>?).
    /// </summary>
    private async Task<IReadOnlyList<Guid>> MatchedAsync(RestartAssignment a, IReadOnlyCollection<Guid> pending, CancellationToken ct)
    {
        // An agent assignment targets ONE machine (the Key is the agent id); a collection or tag assignment names a group.
        if (a.TargetKind is RestartTargetKind.Agent)
            return Guid.TryParse(a.TargetKey, out var id) && pending.Contains(id) ? [id] : [];

        // Every kind other than Agent and Collection is queried as a tag group.
        var kind = a.TargetKind is RestartTargetKind.Collection ? ModuleAgentGroupKind.Collection : ModuleAgentGroupKind.Tag;
        // One pending machine: a single membership query instead of a member listing.
        if (pending.Count == 1)
            return await host.IsAgentInGroupAsync(kind, a.TargetKey, pending.First(), ct) == true ? pending.ToList() : [];
        // With two or more pending agents, one member listing replaces a membership query per
        // agent.
        var members = await host.GetAgentGroupMembersAsync(kind, a.TargetKey, ct);
        // A null result means the group is unknown, which differs from an empty member list. Both
        // match nothing.
        if (members is null) return [];   // a deleted/unknown group matches nothing
        var memberSet = new HashSet<Guid>(members);
        // Only pending agents are returned, so agents already resolved by a higher-precedence
        // assignment are never reassigned.
        return pending.Where(memberSet.Contains).ToList();
    }
}

/// <summary>
/// The policy PUSH side: resolves the effective policy for agents and sends each one its own policy message. Resolution happens
/// here, never on the agent: the agent only receives the result. Every push is self-contained and idempotent (the full
/// revision-stamped policy each time).
/// </summary>
public sealed class RestartPolicyPusher(IRestartPolicyResolver resolver, IRestartSettingsStore settings, IModuleMessageSender sender,
    IModuleHost host, ILogger<RestartPolicyPusher> logger, Func<DateTimeOffset>? now = null, IRestartUnlockKeys? keys = null,
    IModuleCron? cron = null)
    : IRestartPolicyPusher
{

    /// <summary>Pushes the effective policy to every connected agent.</summary>
    public Task<int> PushFleetAsync(CancellationToken ct) => PushAsync(host.GetConnectedAgentIds(), ct);

    /// <summary>
    /// Pushes the effective policy to the given agents; returns how many were delivered. A blocked module pushes nothing; an agent
    /// that resolves to no policy is sent the empty policy.
    /// </summary>
    public async Task<int> PushAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        // The check returns 0 when nothing was delivered, both when the module is blocked and when
        // there is nothing to push. Callers log this count as the agents reached.
        if (host.IsModuleBlocked("restart") || agentIds.Count == 0) return 0;
        var resolved = await resolver.ResolveManyAsync(agentIds, ct);
        var current = await settings.GetAsync(ct);
        // The injectable clock drives both the lease and the schedule window, so one push uses one
        // instant throughout.
        var at = (now ?? (() => DateTimeOffset.Now))();
        int sent = 0;
        foreach (var (agentId, effective) in resolved)
        {
            // Unlock is offered only when the policy allows unattended preboot restart, a key
            // service exists and that agent has an escrowed key. The escrow lookup happens only
            // when the policy allows it.
            var escrowed = effective.Policy is { AllowUnattendedPrebootRestart: true } && keys is not null
                && (await keys.GetEscrowedAtAsync(agentId, ct)) is not null;
            // An unmanaged agent is still sent a message carrying a null policy. The schedule is
            // expanded across the same LeaseDays span that ToWire stamps as LeaseUntil.
            string json = RestartWire.PolicyJson(effective.Policy is null ? null
                : ToWire(effective.Policy, current, at, escrowed, RestartSchedule.Expand(cron, effective.Policy.ScheduleCron, at, at.AddDays(current.LeaseDays))));
            // A send that returns false is not counted but is not logged either. Only a thrown
            // failure is logged.
            try
            {
                if (await sender.SendToAgentAsync(agentId,
                        new ModuleMessage("restart", "policy", Guid.NewGuid().ToString(), json), ct))
                    sent++;
            }
            // A machine that cannot hear the push catches up on its next connect or refresh.
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // No machine names in the log.
                logger.LogWarning("Restart: the policy could not be sent to one agent ({Error})", ex.GetType().Name);
            }
        }
        // The machine COUNTS only: hostnames are fleet inventory and stay out of the log.
        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Restart: sent the effective policy to {Sent} of {Count} agents", sent, resolved.Count);
        // This is the delivered count, not the resolved count. For example, 10 resolved agents
        // with 2 failures gives 8.
        return sent;
    }

    /// <summary>The shared-model rendering of a policy plus the settings' lease (server clock, server settings).</summary>
    public static RestartPolicy ToWire(RestartPolicyRecord p, RestartSettings s, DateTimeOffset now,
        bool unlockAvailable = false, IReadOnlyList<DateTime>? scheduled = null) => new()
    {
        PolicyId = p.Id,
        Revision = p.Revision,
        PolicyName = p.Name,
        Enabled = p.Enabled,
        EnforcementEnabled = s.EnforcementEnabled,
        LeaseUntil = now.AddDays(s.LeaseDays),
        DeadlineHours = p.DeadlineHours,
        FinalNoticeMinutes = p.FinalNoticeMinutes,
        CountdownMinutes = p.CountdownMinutes,
        MaxSnoozes = p.MaxSnoozes,
        SnoozeMinutes = p.SnoozeMinutes,
        SkipOnBattery = p.SkipOnBattery,
        ActiveUserBehaviour = p.ActiveUserBehaviour,
        NoUserRestartImmediately = p.NoUserRestartImmediately,
        ServerMode = p.ServerMode,
        RestartOnFileRenameOnly = p.RestartOnFileRenameOnly,
        JitterMinutes = p.JitterMinutes,
        RemoteSessionDeferMinutes = p.RemoteSessionDeferMinutes,
        AllowUnattendedPrebootRestart = p.AllowUnattendedPrebootRestart,
        UnattendedUnlockAvailable = unlockAvailable && p.AllowUnattendedPrebootRestart,
        Windows = p.Windows,
        MaxUptimeDays = p.MaxUptimeDays,
        ScheduledRestarts = scheduled ?? []
    };
}

/// <summary>
/// The ScheduleCron expansion: the restarts the cron names in a window, expanded into concrete wall-clock times. The window is
/// [now − margin, LeaseUntil + margin], and the count is capped.
/// </summary>
public static class RestartSchedule
{
    /// <summary>The most occurrences one expansion returns.</summary>
    public const int MaxOccurrences = 100;

    /// <summary>The margin added on both sides of the expansion window.</summary>
    public static readonly TimeSpan Margin = TimeSpan.FromDays(2);

    /// <summary>
    /// The wall-clock times the trimmed expression's occurrences fall on inside [<paramref name="now"/> − Margin, <paramref name="leaseUntil"/> + Margin].
    /// Empty without a cron service or for a blank expression.
    /// </summary>
    public static IReadOnlyList<DateTime> Expand(IModuleCron? cron, string? expression, DateTimeOffset now, DateTimeOffset leaseUntil)
    {
        // A missing cron service and a blank expression both yield no scheduled restarts rather
        // than an error.
        if (cron is null || string.IsNullOrWhiteSpace(expression)) return [];
        // For example, with now at the 10th and a 7-day lease, the window runs from the 8th to the
        // 19th, capped at 100 times. DateTime drops the offset, giving wall-clock values.
        return cron.WallClockOccurrences(expression.Trim(), (now - Margin).DateTime, (leaseUntil + Margin).DateTime, MaxOccurrences);
    }
}

// A targeting change pushes the effective policy to connected agents: the resolved agent set can move without any single
// restart-module event, so the push set is recomputed from the current resolution, never scoped incrementally.
public sealed record RestartTargetingChangedEvent(DateTime OccurredAt, Guid? AgentId) : IObmelorEvent;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Power;

/// <inheritdoc cref="IPowerPolicyResolver" />
public sealed class PowerPolicyResolver : IPowerPolicyResolver
{
    private readonly IPowerPolicyStore _store;

    /// <summary>
    /// The module host - answers collection and label membership and the agents' OS support.
    /// </summary>
    private readonly IModuleHost _host;

    /// <summary>Production constructor — the DI container resolves both.</summary>
    public PowerPolicyResolver(IPowerPolicyStore store, IModuleHost host)
    {
        _store = store;
        _host = host;
    }

    /// <inheritdoc />
    public async Task<PowerEffectivePolicy> ResolveAsync(Guid agentId, CancellationToken ct)
    {
        var many = await ResolveManyAsync(new[] { agentId }, ct);
        // ResolveManyAsync always returns a key for every requested id, so this indexer cannot
        // miss.
        return many[agentId];
    }

    /// <inheritdoc />
    /// <remarks>
    /// Assignments are applied in priority order; the first enabled policy whose assignment matches an agent
    /// wins. One store read for the assignments and one for the policies; managed agents are then checked
    /// for OS support in ONE batched lookup at the end.
    /// </remarks>
    public async Task<IReadOnlyDictionary<Guid, PowerEffectivePolicy>> ResolveManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        // Duplicate ids collapse to one entry. Every agent starts Unmanaged, which is also the
        // result for an empty input or when there are no assignments.
        var effective = agentIds.Distinct().ToDictionary(id => id, _ => PowerEffectivePolicy.Unmanaged);
        if (effective.Count == 0) return effective;

        var assignments = await _store.GetAssignmentsAsync(ct);
        if (assignments.Count == 0) return effective;

        // `GetPoliciesAsync` includes disabled policies - a disabled one is skipped, so the agent falls
        // through to the next assignment.
        var policies = (await _store.GetPoliciesAsync(ct)).ToDictionary(p => p.Id);

        var pending = new HashSet<Guid>(effective.Keys);
        // Lower priority values are tried first, and an agent leaves pending once matched, so a
        // later assignment never overrides an earlier match. OrderBy is stable, so equal
        // priorities keep the store's order.
        foreach (var a in assignments.OrderBy(a => a.Priority))
        {
            if (pending.Count == 0) break;
            // An assignment pointing at a missing or disabled policy is skipped. Its agents stay
            // pending for the next assignment.
            if (!policies.TryGetValue(a.PolicyId, out var policy) || !policy.Enabled) continue;

            foreach (var agentId in await MatchedAsync(a, pending, ct))
            {
                effective[agentId] = new PowerEffectivePolicy(policy, new PowerMatchedAssignment(a.Id, a.TargetKind, a.TargetKey, a.Priority));
                pending.Remove(agentId);
            }
        }

        // ONE batched lookup over every managed agent: an agent on an unsupported OS becomes UNMANAGED.
        var managed = effective
            .Where(e => e.Value.IsManaged)
            .Select(e => e.Key)
            .ToList();
        // This runs after matching, so an unsupported agent ends Unmanaged even if a
        // lower-priority assignment would also have matched it.
        foreach (var agentId in await Obmelor.Module.Abstractions.ModuleOsSupport.UnsupportedAgentsAsync(_host, PowerModule.SupportedOs, managed, ct))
            effective[agentId] = PowerEffectivePolicy.Unmanaged;

        return effective;
    }

    /// <summary>
    /// Which <paramref name="pending"/> agents one assignment's host-side group set covers. A Collection
    /// target's set is the host's group members; a Tag target's is the host's agents carrying it.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> MatchedAsync(PowerAssignment a, IReadOnlyCollection<Guid> pending, CancellationToken ct)
    {
        if (a.TargetKind == PowerTargetKind.Agent)
            return Guid.TryParse(a.TargetKey, out var id) && pending.Contains(id) ? new[] { id } : Array.Empty<Guid>();

        // Any kind other than Agent or Collection is treated as a label.
        var kind = a.TargetKind == PowerTargetKind.Collection
            ? ModuleAgentGroupKind.Collection
            : ModuleAgentGroupKind.Tag;

        // ONE agent on hand: a single membership probe rather than listing the whole group.
        if (pending.Count == 1)
        {
            var onlyAgent = pending.First();
            // A null answer from the probe is treated as "not a member".
            return await _host.IsAgentInGroupAsync(kind, a.TargetKey, onlyAgent, ct) == true
                ? new[] { onlyAgent }
                : Array.Empty<Guid>();
        }

        var members = await _host.GetAgentGroupMembersAsync(kind, a.TargetKey, ct);
        // When the host returns no member list, the assignment matches no one.
        if (members is null) return Array.Empty<Guid>();
        var memberSet = new HashSet<Guid>(members);
        return pending.Where(memberSet.Contains).ToList();
    }
}

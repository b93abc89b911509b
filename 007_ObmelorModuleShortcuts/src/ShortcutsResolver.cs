using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Walks the assignments in priority order (lowest first); the first one of an enabled policy
/// that targets an agent decides that agent's policy.
/// </summary>
public sealed class ShortcutsResolver(IShortcutsPolicyStore store, IModuleHost host) : IShortcutsResolver
{
    public async Task<IReadOnlyDictionary<Guid, ShortcutsEffectivePolicy>> ResolveManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        var effective = agentIds.Distinct().ToDictionary(id => id, _ => ShortcutsEffectivePolicy.Unmanaged);
        if (effective.Count == 0)
        {
            return effective;
        }
        var assignments = await store.GetAssignmentsAsync(ct);
        if (assignments.Count == 0)
        {
            return effective;
        }
        var policies = (await store.GetPoliciesAsync(ct)).ToDictionary(p => p.Id);
        var pending = new HashSet<Guid>(effective.Keys);
        foreach (var a in assignments.OrderBy(a => a.Priority))
        {
            if (pending.Count == 0)
            {
                break;
            }
            // A disabled policy's assignment is passed over, so the agent falls through to the next.
            if (!policies.TryGetValue(a.PolicyId, out var policy) || !policy.Enabled)
            {
                continue;
            }
            foreach (var id in await MatchedAsync(a, pending, ct))
            {
                effective[id] = new ShortcutsEffectivePolicy(policy, a);
                pending.Remove(id);
            }
        }
        return effective;
    }

    /// <summary>The pending agents one assignment targets: the one agent it names, or the members of its group.</summary>
    private async Task<IReadOnlyList<Guid>> MatchedAsync(ShortcutAssignment a, IReadOnlyCollection<Guid> pending, CancellationToken ct)
    {
        if (a.TargetKind == ShortcutTargetKind.Agent)
        {
            return Guid.TryParse(a.TargetKey, out var id) && pending.Contains(id) ? [id] : [];
        }
        var kind = a.TargetKind == ShortcutTargetKind.Collection ? ModuleAgentGroupKind.Collection : ModuleAgentGroupKind.Tag;
        if (pending.Count == 1)
        {
            return await host.IsAgentInGroupAsync(kind, a.TargetKey, pending.First(), ct) == true ? pending.ToList() : [];
        }
        // An unknown group (null) matches nothing.
        var members = await host.GetAgentGroupMembersAsync(kind, a.TargetKey, ct);
        if (members is null)
        {
            return [];
        }
        var memberSet = new HashSet<Guid>(members);
        return pending.Where(memberSet.Contains).ToList();
    }
}

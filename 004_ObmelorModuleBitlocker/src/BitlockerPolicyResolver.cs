/*
 * Resolves agents in one batch: one host lookup for the agents, one read each of policies,
 * assignments and overrides, and one group-membership lookup for each collection or tag assignment
 * the loop reaches. ResolveAsync is the single-agent form of the same pass.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The lowest-priority assignment of an enabled policy that reaches a computer decides its policy; the
/// computer's override, when it has one, decides the mode: On encrypts by that policy, Off leaves the computer
/// alone, Decrypt turns BitLocker off. Computers the module does not support (not Windows) are unmanaged.
/// </summary>
public sealed class BitlockerPolicyResolver : IBitlockerPolicyResolver
{
    private readonly IBitlockerPolicyStore _store;
    private readonly IModuleHost _host;

    public BitlockerPolicyResolver(IBitlockerPolicyStore store, IModuleHost host)
    {
        _store = store;
        _host = host;
    }

    public async Task<BitlockerEffectivePolicy> ResolveAsync(Guid agentId, CancellationToken ct = default) =>
        (await ResolveManyAsync([agentId], ct))[agentId];

    public async Task<IReadOnlyDictionary<Guid, BitlockerEffectivePolicy>> ResolveManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default)
    {
        // Each distinct requested id starts as Unmanaged, so every input id ends with an entry;
        // duplicates collapse here.
        var effective = agentIds.Distinct().ToDictionary(id => id, _ => BitlockerEffectivePolicy.Unmanaged);
        if (effective.Count == 0)
            return effective;

        // An id the host does not know has no computer to resolve for.
        var known = (await _host.GetAgentsAsync(effective.Keys.ToList(), ct)).ToDictionary(a => a.AgentId);
        // Ids the host does not return become NotApplicable rather than Unmanaged.
        foreach (var id in effective.Keys.Where(id => !known.ContainsKey(id)).ToList())
            effective[id] = BitlockerEffectivePolicy.NotApplicable;
        // Only known agents whose operating system parses to a supported one go on; a known but
        // unsupported agent stays Unmanaged.
        var pending = known.Values
            .Where(a => ModuleOsSupport.Supports(BitlockerModule.SupportedOs, ModuleOsSupport.Parse(a.OperatingSystem)))
            .Select(a => a.AgentId)
            .ToHashSet();
        if (pending.Count == 0)
            return effective;

        var matched = new Dictionary<Guid, (BitlockerPolicy Policy, BitlockerMatchedAssignment Assignment)>();
        // Disabled policies are left out here, so their assignments are skipped in the loop.
        var policies = (await _store.GetPoliciesAsync(ct)).Where(p => p.Enabled).ToDictionary(p => p.Id);
        var open = new HashSet<Guid>(pending);
        // Assignments arrive in ascending priority, so the first match claims an agent and removes
        // it from open. For example, an agent in a collection at priority 2 and a tag at priority
        // 5 gets the priority-2 policy. The loop stops once no agent is left open.
        foreach (var a in await _store.GetAssignmentsAsync(ct))
        {
            if (open.Count == 0)
                break;
            if (!policies.TryGetValue(a.PolicyId, out var policy))
                continue;
            foreach (var id in await MatchedAsync(a, open, ct))
            {
                matched[id] = (policy, new BitlockerMatchedAssignment(a.Id, a.TargetKind, a.TargetKey, a.Priority));
                open.Remove(id);
            }
        }

        var overrides = (await _store.GetOverridesAsync(ct)).ToDictionary(o => o.AgentId);
        foreach (var id in pending)
        {
            // default leaves Policy and Assignment null when no enabled assignment reached the
            // agent.
            var hit = matched.TryGetValue(id, out var m) ? m : default;
            // An override sets the mode but keeps the matched policy, which may be null: On gives
            // Encrypt, Decrypt gives Decrypt and Off gives None. Without an override, a match
            // means Encrypt and no match means Unmanaged.
            effective[id] = overrides.TryGetValue(id, out var o)
                ? new BitlockerEffectivePolicy(o.Mode switch
                {
                    BitlockerOverrideMode.On => BitlockerEffectiveMode.Encrypt,
                    BitlockerOverrideMode.Decrypt => BitlockerEffectiveMode.Decrypt,
                    _ => BitlockerEffectiveMode.None
                }, hit.Policy, BitlockerPolicySource.Override, hit.Assignment, o.Mode)
                : hit.Policy is null
                    ? BitlockerEffectivePolicy.Unmanaged
                    : new BitlockerEffectivePolicy(BitlockerEffectiveMode.Encrypt, hit.Policy, BitlockerPolicySource.Assignment, hit.Assignment);
        }
        return effective;
    }

    private async Task<IReadOnlyList<Guid>> MatchedAsync(BitlockerAssignment a, IReadOnlyCollection<Guid> open, CancellationToken ct)
    {
        // An agent target matches only if its key parses as a GUID still in open; the host is not
        // asked.
        if (a.TargetKind == BitlockerTargetKind.Agent)
            return Guid.TryParse(a.TargetKey, out var id) && open.Contains(id) ? [id] : [];
        var kind = a.TargetKind == BitlockerTargetKind.Collection ? ModuleAgentGroupKind.Collection : ModuleAgentGroupKind.Tag;
        var members = await _host.GetAgentGroupMembersAsync(kind, a.TargetKey, ct);
        // A group the host returns as null matches nothing.
        return members is null ? [] : open.Where(members.Contains).ToList();
    }
}

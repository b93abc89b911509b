namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Policies, their assignments and the per-computer overrides (<c>Mod_bitlocker_Policies</c>,
/// <c>_Assignments</c>, <c>_Overrides</c>). Every change is audited and raises
/// <see cref="BitlockerTargetingChangedEvent"/>.
/// </summary>
public interface IBitlockerPolicyStore
{
    Task<IReadOnlyList<BitlockerPolicy>> GetPoliciesAsync(CancellationToken ct = default);

    Task<BitlockerPolicy?> GetPolicyAsync(long id, CancellationToken ct = default);

    /// <summary>Throws <see cref="ArgumentException"/> for a body the rules refuse and
    /// <see cref="BitlockerDuplicatePolicyNameException"/> for a name in use.</summary>
    Task<BitlockerPolicy> CreatePolicyAsync(BitlockerPolicyRequest request, string user, CancellationToken ct = default);

    /// <summary>Null when no such policy; throws as <see cref="CreatePolicyAsync"/>.</summary>
    Task<BitlockerPolicy?> UpdatePolicyAsync(long id, BitlockerPolicyRequest request, string user, CancellationToken ct = default);

    /// <summary>Deletes the policy and, by cascade, its assignments.</summary>
    Task<bool> DeletePolicyAsync(long id, string user, CancellationToken ct = default);

    /// <summary>Every assignment, lowest priority first.</summary>
    Task<IReadOnlyList<BitlockerAssignment>> GetAssignmentsAsync(CancellationToken ct = default);

    /// <summary>Null when the policy does not exist; throws <see cref="ArgumentException"/> for a refused body.</summary>
    Task<BitlockerAssignment?> AddAssignmentAsync(BitlockerAssignmentRequest request, string user, CancellationToken ct = default);

    Task<bool> DeleteAssignmentAsync(long id, string user, CancellationToken ct = default);

    /// <summary>The listed assignments take their own priorities, sorted, in the listed order. False when an id is unknown.</summary>
    Task<bool> ReorderAsync(BitlockerReorderRequest request, string user, CancellationToken ct = default);

    Task<BitlockerOverride?> GetOverrideAsync(Guid agentId, CancellationToken ct = default);

    Task<IReadOnlyList<BitlockerOverride>> GetOverridesAsync(CancellationToken ct = default);

    Task<BitlockerOverride> SetOverrideAsync(Guid agentId, BitlockerOverrideMode mode, string? reason, string user, CancellationToken ct = default);

    Task<bool> ClearOverrideAsync(Guid agentId, string user, CancellationToken ct = default);
}

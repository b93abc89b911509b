namespace Obmelor.Module.Shortcuts;

/// <summary>Persistence for policies, their items and the assignments.</summary>
public interface IShortcutsPolicyStore
{
    /// <summary>Every policy with its items, by name.</summary>
    Task<IReadOnlyList<ShortcutPolicyRecord>> GetPoliciesAsync(CancellationToken ct);
    Task<ShortcutPolicyRecord?> GetPolicyAsync(long id, CancellationToken ct);
    /// <summary>Throws <see cref="ShortcutsDuplicatePolicyNameException"/> when the name is taken.</summary>
    Task<ShortcutPolicyRecord> CreatePolicyAsync(ShortcutPolicyRequest request, string user, DateTime at, CancellationToken ct);
    /// <summary>Null when no policy has that id.</summary>
    Task<ShortcutPolicyRecord?> UpdatePolicyAsync(long id, ShortcutPolicyRequest request, string user, DateTime at, CancellationToken ct);
    /// <summary>Deletes the policy; its items and assignments go with it.</summary>
    Task<bool> DeletePolicyAsync(long id, CancellationToken ct);

    /// <summary>
    /// The item writes bump the policy's revision and stamp its ModifiedBy/ModifiedAt. Null (or
    /// false) when the policy or the item is gone.
    /// </summary>
    Task<ShortcutItemRecord?> CreateItemAsync(long policyId, ShortcutItemRequest request, string user, DateTime at, CancellationToken ct);
    Task<ShortcutItemRecord?> UpdateItemAsync(long policyId, long itemId, ShortcutItemRequest request, string user, DateTime at, CancellationToken ct);
    Task<bool> DeleteItemAsync(long policyId, long itemId, string user, DateTime at, CancellationToken ct);

    /// <summary>Every assignment, by priority (lowest first).</summary>
    Task<IReadOnlyList<ShortcutAssignment>> GetAssignmentsAsync(CancellationToken ct);
    /// <summary>Adds the assignment after the last one.</summary>
    Task<ShortcutAssignment> CreateAssignmentAsync(ShortcutAssignmentRequest request, CancellationToken ct);
    Task<bool> DeleteAssignmentAsync(long id, CancellationToken ct);
    /// <summary>The ids in their new order; false unless they name every assignment exactly once.</summary>
    Task<bool> ReorderAsync(IReadOnlyList<long> assignmentIds, CancellationToken ct);
}

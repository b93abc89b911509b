namespace Obmelor.Module.Restart;

/// <summary>Persistence for policies and assignments. The agent's fetch buffer slices this per agent.</summary>
public interface IRestartPolicyStore
{
    Task<IReadOnlyList<RestartPolicyRecord>> GetPoliciesAsync(CancellationToken ct = default);
    Task<RestartPolicyRecord?> GetPolicyAsync(long id, CancellationToken ct = default);
    /// <summary>
    /// The store takes the creating user and time from the caller rather than reading them itself.
    /// </summary>
    Task<RestartPolicyRecord> CreatePolicyAsync(RestartPolicyRequest request, string createdBy, DateTime at, CancellationToken ct);
    /// <summary>
    /// Returns null when no policy has that id, so the service can report a missing policy instead
    /// of creating one.
    /// </summary>
    Task<RestartPolicyRecord?> UpdatePolicyAsync(long id, RestartPolicyRequest request, string modifiedBy, DateTime at, CancellationToken ct);

    /// <summary>Deletes a policy <i>and</i> every assignment that references it, atomically.</summary>
    Task<bool> DeletePolicyAsync(long id, CancellationToken ct);

    Task<IReadOnlyList<RestartAssignment>> GetAssignmentsAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates an assignment <i>and</i> recompiles its target expansion in the same transaction, so
    /// the agent's fetch buffer never observes an assignment with no expansion behind it.
    /// </summary>
    Task<RestartAssignment> CreateAssignmentAsync(RestartAssignmentRequest request, CancellationToken ct);
    Task<bool> DeleteAssignmentAsync(long id, CancellationToken ct);
    /// <summary>
    /// Ids are passed in the new priority order, first id first; the order of this list decides
    /// which policy wins.
    /// </summary>
    Task<bool> ReorderAsync(IReadOnlyList<long> assignmentIdsInPriorityOrder, CancellationToken ct);
}

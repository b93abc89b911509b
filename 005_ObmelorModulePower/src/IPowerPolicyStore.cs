namespace Obmelor.Module.Power;

/// <summary>
/// Persists policies and their assignments; create and update validate input and report a failure
/// as PowerPolicyInputException.
/// </summary>
public interface IPowerPolicyStore
{
    /// <summary>
    /// Returns every stored policy, independent of assignments.
    /// </summary>
    Task<IReadOnlyList<PowerPolicy>> GetPoliciesAsync(CancellationToken ct);
    /// <summary>
    /// Null when no policy has this id.
    /// </summary>
    Task<PowerPolicy?> GetPolicyAsync(long id, CancellationToken ct);
    /// <exception cref="PowerPolicyInputException">A field does not validate.</exception>
    Task<PowerPolicy> CreatePolicyAsync(PowerPolicyRequest request, string createdBy, DateTime at, CancellationToken ct);
    /// <exception cref="PowerPolicyInputException">A field does not validate.</exception>
    Task<PowerPolicy?> UpdatePolicyAsync(long id, PowerPolicyRequest request, string modifiedBy, DateTime at, CancellationToken ct);
    /// <summary>
    /// False when no policy has this id, so callers can tell a missing row from a removed one.
    /// </summary>
    Task<bool> DeletePolicyAsync(long id, CancellationToken ct);

    /// <summary>In <see cref="PowerAssignment.Priority"/> order, ascending; 0 is highest.</summary>
    Task<IReadOnlyList<PowerAssignment>> GetAssignmentsAsync(CancellationToken ct);
    /// <exception cref="PowerPolicyInputException">A field does not validate.</exception>
    Task<PowerAssignment> CreateAssignmentAsync(PowerAssignmentRequest request, CancellationToken ct);
    /// <summary>
    /// False when no assignment has this id.
    /// </summary>
    Task<bool> DeleteAssignmentAsync(long id, CancellationToken ct);

    /// <summary>Sets priority from list order: first id gets 0, the next 1, and so on. False if any id is unknown.</summary>
    Task<bool> ReorderAsync(IReadOnlyList<long> assignmentIdsInPriorityOrder, CancellationToken ct);
}

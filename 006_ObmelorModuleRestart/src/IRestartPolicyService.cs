namespace Obmelor.Module.Restart;

/// <summary>
/// The commit gateway for the console and the <c>/restart/*</c> endpoints. Every write validates,
/// writes the policy tables and audits the same logical action together.
/// </summary>
public interface IRestartPolicyService
{
    /// <summary>Persists settings. A changed value is an audited action and bumps the version once.</summary>
    Task<RestartSettings> SaveSettingsAsync(RestartSettingsRequest request, string user, CancellationToken ct = default);

    /// <summary>Creates a policy and audits it, attributing the logical action to the user.</summary>
    Task<RestartPolicyRecord> CreatePolicyAsync(RestartPolicyRequest request, string user, CancellationToken ct = default);

    /// <summary>Updates a policy and audits it as one logical action.</summary>
    Task<RestartPolicyRecord> UpdatePolicyAsync(long id, RestartPolicyRequest request, string user, CancellationToken ct = default);

    /// <summary>
    /// Deletes a policy. Any assignment that points at it is removed too, so an assignment can
    /// never reference a policy that no longer exists.
    /// </summary>
    Task<bool> DeletePolicyAsync(long id, string user, CancellationToken ct = default);

    /// <summary>
    /// Assigns a policy to a target. Rejected when the target cannot be resolved right now, so a
    /// typo never becomes a dangling assignment that silently never applies.
    /// </summary>
    Task<RestartAssignment> CreateAssignmentAsync(RestartAssignmentRequest request, string user, CancellationToken ct = default);

    /// <summary>Removes an assignment. Deleting one is an audited action because it changes who gets restarted.</summary>
    Task<bool> DeleteAssignmentAsync(long id, string user, CancellationToken ct = default);

    /// <summary>
    /// Sets the priority order. Precedence is fixed by priority, so this is how an operator changes
    /// which policy wins.
    /// </summary>
    Task<bool> ReorderAsync(IReadOnlyList<long> assignmentIds, string user, CancellationToken ct = default);
}

namespace Obmelor.Module.Restart;

/// <summary>
/// Sends each agent its effective restart policy.
/// </summary>
public interface IRestartPolicyPusher
{
    /// <summary>
    /// Re-resolves each named agent's policy and pushes it. Returns how
    /// many of the requested agents were pushed to.
    /// </summary>
    Task<int> PushAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);

    /// <summary>
    /// Re-resolves and pushes the policy of the whole fleet. Returns how
    /// many agents were pushed to.
    /// </summary>
    Task<int> PushFleetAsync(CancellationToken ct);
}

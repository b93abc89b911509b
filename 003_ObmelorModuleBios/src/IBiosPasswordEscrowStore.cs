namespace Obmelor.Module.Bios;

/// <summary>
///     The pending BIOS-password record for an agent; Protocol §9.10. Carries the <em>description</em> of a
///     change only, never a password.
/// </summary>
public interface IBiosPasswordEscrowStore
{
    /// <summary>The agent's latest pending record, if it has ever pushed a change.</summary>
    Task<BiosPasswordEscrow?> GetAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>Starts — or restarts — the pending record for a change just sent.</summary>
    Task BeginAsync(Guid agentId, BiosPasswordMode mode, Guid? credentialId, string? credentialName,
        string correlationId, string? requestedBy, DateTime at, CancellationToken ct = default);

    /// <summary>Records the agent's answer against the agent's pending record.</summary>
    Task<BiosPasswordEscrow?> CompleteAsync(Guid agentId, string correlationId, BiosPasswordResult result,
        DateTime at, CancellationToken ct = default);
}

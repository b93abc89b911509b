namespace Obmelor.Module.Bios;

/// <summary>Sends a remediation to one agent as an operator action. Protocol §9.8.</summary>
public interface IBiosRemediator
{
    /// <summary>
    /// Returns an outcome instead of throwing for expected refusals such as no drift, no connection
    /// or a credential not allowed.
    /// </summary>
    Task<BiosRemediateResult> RemediateAsync(Guid agentId, Guid? credentialId, string? requestedBy, CancellationToken ct);
}

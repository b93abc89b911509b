namespace Obmelor.Module.Bios;

/// <summary>
///     Pushes a password change out to an agent. Protocol §9.10.
/// </summary>
public interface IBiosPasswordService
{
    /// <summary>
    /// Sends one change to one agent; the result says whether it went out or why it was refused.
    /// </summary>
    Task<BiosPasswordSendResult> SetAsync(Guid agentId, BiosPasswordChange change, string? requestedBy, CancellationToken ct);

    /// <summary>Sends the same change to many agents at once, and hands back every result — a refusal is information too.</summary>
    Task<IReadOnlyList<BiosPasswordSendResult>> SetManyAsync(IReadOnlyCollection<Guid> agentIds, BiosPasswordChange change,
        string? requestedBy, CancellationToken ct);
}

namespace Obmelor.Module.Bitlocker;

/// <summary>An agent's PIN row: its override PIN (encrypted) and the PIN last delivered to it (encrypted).</summary>
public sealed record BitlockerAgentPin(
    Guid AgentId,
    string? OverridePin,
    string? OverrideSetBy,
    DateTime? OverrideSetAt,
    string? DeliveredPin,
    DateTime? DeliveredAt);

/// <summary>
/// The stored PINs, always as the host's protected text: a policy's on <c>Mod_bitlocker_Policies</c>, an agent's
/// override and delivered PIN on <c>Mod_bitlocker_AgentPins</c>.
/// </summary>
public interface IBitlockerPinStore
{
    Task<string?> GetPolicyPinAsync(long policyId, CancellationToken ct = default);

    /// <summary>A null PIN clears it. False when no such policy.</summary>
    Task<bool> SetPolicyPinAsync(long policyId, string? encryptedPin, string user, DateTime at, CancellationToken ct = default);

    Task<BitlockerAgentPin?> GetAgentPinAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>A null PIN clears the override.</summary>
    Task SetAgentPinAsync(Guid agentId, string? encryptedPin, string user, DateTime at, CancellationToken ct = default);

    Task MarkDeliveredAsync(Guid agentId, string encryptedPin, DateTime at, CancellationToken ct = default);
}

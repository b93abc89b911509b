namespace Obmelor.Shared.Restart;

/// <summary>
/// The agent's <c>policy-ack</c> message: the policy it applied and whether this server's
/// policy is the one it holds.
/// </summary>
public sealed record RestartPolicyAck
{
    public long? PolicyId { get; init; }

    public int? Revision { get; init; }

    public DateTimeOffset? LeaseUntil { get; init; }

    /// <summary>True when this server's policy is in force on the agent.</summary>
    public bool Held { get; init; }

    /// <summary>The server whose policy the agent holds.</summary>
    public string? HeldBy { get; init; }
}

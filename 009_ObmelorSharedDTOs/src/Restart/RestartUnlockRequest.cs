namespace Obmelor.Shared.Restart;

/// <summary>
/// The agent's <c>unlock-request</c> message: the policy under which it asks for its escrowed
/// key before an unattended pre-boot restart.
/// </summary>
public sealed record RestartUnlockRequest
{
    public long PolicyId { get; init; }

    public int Revision { get; init; }
}

namespace Obmelor.Shared.Restart;

/// <summary>
/// The server's <c>unlock</c> reply: the key, or the reason it is refused.
/// </summary>
public sealed class RestartUnlock
{
    public string? Error { get; init; }

    public string? Key { get; init; }
}

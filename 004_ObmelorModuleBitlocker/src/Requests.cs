using System.Text.Json.Serialization;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// <paramref name="AssignmentIds"/> lists the group's assignments in their new order. 500 values at most.
/// </summary>
public sealed record BitlockerReorderRequest(IReadOnlyList<long> AssignmentIds);

/// <summary>
/// The body that sets or clears an endpoint's override, with the owner's confirmation and the hostname the
/// owner typed to confirm it.
/// </summary>
public sealed record BitlockerOverrideRequest(
    BitlockerOverrideMode Mode,
    string? Reason,
    bool Confirm,
    string? ConfirmHostname = null)
{
    /// <summary>The refusal of a Decrypt override whose typed hostname is not the agent's.</summary>
    public const string WrongHostname = "confirmHostname must be the agent's hostname to decrypt it.";
}

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// One agent's protect or encrypt operation (<c>Mod_bitlocker_ProtectOps</c>). <see cref="Kind"/> is
/// <c>Protect</c> or <c>Encrypt</c>; <see cref="State"/> is one of the <c>BitlockerProtectOp.*</c> constants.
/// The Auto* columns track the automatic path: the policy that started it, failures in a row and the earliest next try.
/// </summary>
public sealed record BitlockerProtectOp(
    Guid AgentId,
    string Kind,
    string State,
    string? Reason,
    string StartedBy,
    DateTime StartedAt,
    DateTime UpdatedAt,
    string? AutoPolicy = null,
    int AutoFailures = 0,
    DateTime? NextAutoAt = null,
    string? TpmReadiness = null,
    double? EncryptPercent = null,
    DateTime? EncryptingSince = null)
{
    public const string ProtectKind = "Protect";
    public const string EncryptKind = "Encrypt";

    /// <summary>Sent; waiting for the new recovery key to be escrowed.</summary>
    public const string AwaitingEscrow = "AwaitingEscrow";
    /// <summary>Key escrowed; waiting for the status to show protection On.</summary>
    public const string Protecting = "Protecting";
    /// <summary>Encryption running; <see cref="EncryptPercent"/> follows the status.</summary>
    public const string Encrypting = "Encrypting";
    public const string Done = "Done";
    public const string Failed = "Failed";

    public bool Running => State is AwaitingEscrow or Protecting or Encrypting;
}

/// <summary>Why a protect or encrypt run cannot start, or that it did.</summary>
public enum BitlockerProtectOutcome
{
    Started,
    NotLicensed,
    NotWindows,
    NoInventory,
    /// <summary>The volume is already protected (protect) or not decrypted (encrypt).</summary>
    NotNeeded,
    NotCapable,
    NoPolicy,
    PinRequired,
    InFlight,
    Offline
}

/// <summary>Server→agent <c>bitlocker/protect</c> and <c>bitlocker/encrypt</c>: what to turn on, with the policy's settings.</summary>
public sealed record BitlockerProtectCommand(
    string Kind,
    BitlockerOsProtector OsProtector,
    BitlockerEncryptionMethod EncryptionMethod,
    bool EncryptFullVolume,
    string? Pin = null)
{
    // The PIN is never printed.
    public override string ToString() => $"BitlockerProtectCommand {{ Kind = {Kind}, OsProtector = {OsProtector}, Pin = *** }}";
}

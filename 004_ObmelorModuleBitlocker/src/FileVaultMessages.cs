namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Agent-events bus wire format for the FileVault module.
/// </summary>
public static class FileVaultMessages
{
    /// <summary>
    /// Must equal the module's ModuleId, because the migration source keys off this constant.
    /// </summary>
    public const string ModuleId = "filevault";

    /// <summary>Rotation directive.</summary>
    public const string Rotate = "rotate";

    /// <summary>This machine's personal recovery key, for escrow.</summary>
    public const string Escrow = "escrow";

    /// <summary>Escrow acknowledgement.</summary>
    public const string EscrowAck = "escrow-ack";

    /// <summary>Result of a rotation directive.</summary>
    public const string RotateResult = "rotate-result";

    /// <summary>
    /// Pending requests carry correlation ids that start with PendingCorrelationPrefix.
    /// </summary>
    public const string PendingRequest = "pending-request";

    /// <summary>Correlation-ID prefix of pending requests.</summary>
    public const string PendingCorrelationPrefix = "pending-";

    /// <summary>Recovery-key shape check: six groups of four upper-case
    /// letters/digits separated by dashes.</summary>
    public static bool IsRecoveryKeyShape(string? key) => key is not null && KeyShape.IsMatch(key);

    /// <summary>
    /// Anchored on both ends and case-sensitive, so lower-case keys or extra whitespace fail the
    /// check. Example: ABCD-1234-EFGH-5678-IJKL-9012 passes.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyShape =
        new("^[A-Z0-9]{4}(?:-[A-Z0-9]{4}){5}\\z", System.Text.RegularExpressions.RegexOptions.Compiled);
}

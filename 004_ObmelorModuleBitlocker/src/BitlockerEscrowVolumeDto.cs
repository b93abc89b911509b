using System.Text.RegularExpressions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The recovery-key submission as the agent sends it inside the escrow envelope on the
/// device channel.
/// </summary>
public sealed record BitlockerEscrowVolumeDto(
    string MountPoint,
    string ProtectorId,
    string RecoveryPassword)
{
    /// <summary>8 six-digit groups with dashes: the shape of a Windows recovery
    /// password. The server checks it because the submission rides a channel a
    /// compromised agent controls.</summary>
    private static readonly Regex Shape = new(
        @"^[0-9]{6}(?:-[0-9]{6}){7}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// A null value returns false before the regex is run.
    /// </summary>
    public static bool IsRecoveryPasswordShape(string? value) =>
        value is not null && Shape.IsMatch(value);

    /// <summary>
    /// Canonical braces+uppercase form, the Win32_EncryptableVolume ProtectorGUID
    /// rendering, so a protector id never depends on the agent's choice of case or
    /// brace style. Null when not a GUID.
    /// </summary>
    public static string? NormalizeProtectorId(string? value) =>
        Guid.TryParse(value, out var guid) ? guid.ToString("B").ToUpperInvariant() : null;

    // An accidental log line must not carry a recovery password.
    public override string ToString() =>
        $"{nameof(BitlockerEscrowVolumeDto)} {{ {nameof(MountPoint)} = {MountPoint}, " +
        $"{nameof(ProtectorId)} = {ProtectorId}, {nameof(RecoveryPassword)} = *** }}";
}

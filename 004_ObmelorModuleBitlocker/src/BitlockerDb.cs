using System.Globalization;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The stores' timestamp text, the format <see cref="BitlockerRecoveryKeyStore"/> writes: fixed-width, so stored
/// values sort in time order; fractions of a second are not kept.
/// </summary>
internal static class BitlockerDb
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    public static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static string? Stamp(DateTime? at) => at?.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static DateTime? Parse(string? stamp) =>
        stamp is null ? null : DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obmelor.Module.Bitlocker;

/// <summary>The agent's status report: its fixed volumes, or the error that stopped the collection.</summary>
public sealed record BitlockerStatusReport(
    IReadOnlyList<BitlockerVolumeStatusDto> Volumes,
    string? Error = null)
{
    // 64 chars per text field is generous for "RecoveryPassword" and a mount path
    internal const int MaxTextLength = 64;
    internal const int MaxProtectors = 16;
    // far above any real drive
    internal const double MaxCapacityGb = 1_000_000_000;

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(null, false) }
    };

    public static string Serialize(BitlockerStatusReport report) => JsonSerializer.Serialize(report, Json);

    /// <summary>Per-field caps: out-of-range numbers become unknown, the percentage is
    /// clamped, and the protector list is bounded.</summary>
    private static BitlockerVolumeStatusDto Bound(BitlockerVolumeStatusDto v) => v with
    {
        CapacityGb = v.CapacityGb is >= 0 and <= MaxCapacityGb ? v.CapacityGb : null,
        EncryptionPercentage = v.EncryptionPercentage is double p && !double.IsNaN(p)
            ? Math.Clamp(p, 0, 100)
            : null,
        ProtectorTypes = (v.ProtectorTypes ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t) && t.Length <= MaxTextLength)
            .Take(MaxProtectors)
            .ToList(),
    };

    public static bool TryParse(string json, out BitlockerStatusReport? report)
    {
        report = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            var r = JsonSerializer.Deserialize<BitlockerStatusReport>(json, Json);
            // A null volume or a blank mount point rejects the whole report, unlike an over-long
            // mount point, which only drops that volume.
            if (r?.Volumes is null || r.Volumes.Any(v => v is null || string.IsNullOrWhiteSpace(v.MountPoint)))
            {
                return false;
            }

            // volumes with an over-long mount point are dropped instead of failing the whole report
            report = r with
            {
                Volumes = r.Volumes.Where(v => v.MountPoint.Length <= MaxTextLength).Select(Bound).ToList(),
            };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

/// <summary>One fixed volume. Nullable fields are "the agent had no answer", rendered as "unknown".</summary>
public sealed record BitlockerVolumeStatusDto(
    [property: JsonRequired] string MountPoint,
    [property: JsonRequired] BitlockerVolumeType VolumeType,
    double? CapacityGb,
    string? ConversionStatus,
    double? EncryptionPercentage,
    string? EncryptionMethod,
    string? ProtectionStatus,
    string? LockStatus,
    bool? AutoUnlock,
    IReadOnlyList<string> ProtectorTypes,
    [property: JsonRequired] BitlockerReadiness Readiness);

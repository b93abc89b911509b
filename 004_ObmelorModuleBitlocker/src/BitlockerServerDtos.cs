namespace Obmelor.Module.Bitlocker;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Agent→server escrow upload: every currently-protected internal volume's recovery
/// password. Server caps the volume count and drops malformed recovery passwords
/// rather than storing them.
/// <para>
/// <see cref="Complete"/> is set only when the agent claims the list covers every
/// internal volume. It survives parsing only when no entry was dropped; otherwise
/// the upload is treated as partial.
/// </para>
/// </summary>
public sealed record BitlockerEscrowReport(IReadOnlyList<BitlockerEscrowVolumeDto> Volumes)
{
    /// <summary>
    /// Upper bound on volumes kept per report; entries past this are dropped, so such a report can
    /// never come out Complete.
    /// </summary>
    internal const int MaxVolumes = 32;

    // Omitted from the wire when false (and tolerated when absent on the server),
    // so an updated server still parses reports from agents that predate the field.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Complete { get; init; }

    public static string Serialize(BitlockerEscrowReport report) =>
        JsonSerializer.Serialize(report, BitlockerStatusReport.Json);

    /// <summary>
    /// Returns false for blank, unparsable or null-entry input; on success the report holds only
    /// well-formed, deduplicated volumes, and may hold none.
    /// </summary>
    public static bool TryParse(string? json, out BitlockerEscrowReport? report)
    {
        report = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<BitlockerEscrowReport>(json, BitlockerStatusReport.Json);
            // A single null entry rejects the whole upload instead of being skipped.
            if (parsed?.Volumes is null || parsed.Volumes.Any(static v => v is null))
            {
                return false;
            }

            var cleaned = new List<BitlockerEscrowVolumeDto>();
            var seenProtectors = new HashSet<string>(StringComparer.Ordinal);
            foreach (var volume in parsed.Volumes)
            {
                // Duplicates are detected on the normalized id, so two spellings of one protector
                // count once and the first one wins.
                var normalized = BitlockerEscrowVolumeDto.NormalizeProtectorId(volume.ProtectorId);
                if (string.IsNullOrWhiteSpace(volume.MountPoint)
                    || volume.MountPoint.Length > 64
                    || normalized is null
                    || !BitlockerEscrowVolumeDto.IsRecoveryPasswordShape(volume.RecoveryPassword)
                    || !seenProtectors.Add(normalized))
                {
                    // Malformed or duplicate entries are skipped silently, not rejected, so one
                    // bad volume does not cost the others their escrow.
                    continue;
                }

                // Stores the normalized id so later lookups and the ack compare on one form.
                cleaned.Add(volume with { ProtectorId = normalized });
                // Stops once the cap is reached; remaining entries are not even checked.
                if (cleaned.Count == MaxVolumes)
                {
                    break;
                }
            }

            // Truncations and malformed entries are not proof of full coverage.
            report = new BitlockerEscrowReport(cleaned) { Complete = parsed.Complete && cleaned.Count == parsed.Volumes.Count };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // Prints only the volume count so recovery passwords never end up in logs.
    public override string ToString() => $"BitlockerEscrowReport {{ Volumes = {Volumes?.Count ?? 0} }}";
}

/// <summary>
/// Server→agent ack: the ProtectorIds it accepted and stored.
/// </summary>
public sealed record BitlockerEscrowAck(IReadOnlyList<string> Accepted)
{
    public static string Serialize(BitlockerEscrowAck ack) => JsonSerializer.Serialize(ack, BitlockerStatusReport.Json);

    /// <summary>
    /// All-or-nothing: one id that fails to normalize rejects the whole ack.
    /// </summary>
    public static bool TryParse(string? json, out BitlockerEscrowAck? ack)
    {
        ack = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<BitlockerEscrowAck>(json, BitlockerStatusReport.Json);
            if (parsed?.Accepted is null)
            {
                return false;
            }

            // The ack says "stored" — a ProtectorId that does not normalize cannot have
            // been stored, so it must not leak out as accepted in a lenient shape.
            var normalized = parsed.Accepted.Select(BitlockerEscrowVolumeDto.NormalizeProtectorId).ToList();
            if (normalized.Any(static id => id is null))
            {
                return false;
            }

            // Every element was checked non-null just above, so the null-forgiving cast holds.
            ack = new BitlockerEscrowAck(normalized!);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

using System;
using System.Collections.Generic;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Provisioned-but-unprotected detection on a reported volume.
/// </summary>
public static class BitlockerProtection
{
    /// <summary>
    /// Why <paramref name="volume"/> is fully encrypted with protection Off, or
    /// <c>null</c> when it is not in that state.
    /// </summary>
    public static BitlockerUnprotectedReason? Unprotected(BitlockerVolumeStatusDto volume) =>
        volume.ConversionStatus != "FullyEncrypted" || volume.ProtectionStatus != "Off"
            ? null
            : volume.ProtectorTypes.Count == 0
                ? BitlockerUnprotectedReason.NoProtectors
                : BitlockerUnprotectedReason.TpmProtectorMissing;
}

/// <summary>
/// Server-side volume record captured from an agent's status report.
/// </summary>
public sealed record BitlockerVolume(Guid AgentId, BitlockerVolumeStatusDto Status, DateTime CollectedAt);

/// <summary>
/// Per-agent BitLocker volumes view: the current volumes plus the last collection
/// error, if any.
/// </summary>
public sealed record BitlockerVolumesView(IReadOnlyList<BitlockerVolume> Volumes, BitlockerCollectionError? LastError);

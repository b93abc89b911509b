using System.Text.Json.Serialization;

namespace Obmelor.Module.Bitlocker;

/// <summary>The body that creates or replaces a policy; checked by <see cref="BitlockerPolicyRules.Check(BitlockerPolicyRequest?)"/>.</summary>
public sealed record BitlockerPolicyRequest(
    string Name,
    string? Description,
    [property: JsonConverter(typeof(BitlockerEnumName<BitlockerEncryptionMethod>))] BitlockerEncryptionMethod EncryptionMethod,
    [property: JsonConverter(typeof(BitlockerEnumName<BitlockerOsProtector>))] BitlockerOsProtector OsProtector,
    bool Enabled = true,
    bool EncryptFullVolume = false,
    bool RequireEscrowBeforeEnable = true,
    bool AutoProtect = true);

/// <summary>The body that assigns a policy to an agent, collection or tag; it takes the next free priority.</summary>
public sealed record BitlockerAssignmentRequest(
    long PolicyId,
    [property: JsonConverter(typeof(BitlockerEnumName<BitlockerTargetKind>))] BitlockerTargetKind TargetKind,
    string? TargetKey);

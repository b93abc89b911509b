using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Server→agent <c>bitlocker/apply</c>: the desired state. Encrypt carries the policy's method, protector and
/// escrow rule (and the PIN for TPM+PIN); Decrypt carries the mode alone.
/// </summary>
public sealed record BitlockerApplyRequest(
    BitlockerEffectiveMode Mode,
    BitlockerEncryptionMethod? EncryptionMethod = null,
    bool EncryptFullVolume = false,
    BitlockerOsProtector? OsProtector = null,
    bool RequireEscrowBeforeEnable = true,
    string? Pin = null)
{
    // The PIN is never printed.
    public override string ToString() => $"BitlockerApplyRequest {{ Mode = {Mode}, EncryptionMethod = {EncryptionMethod}, OsProtector = {OsProtector}, Pin = *** }}";
}

/// <summary>Agent→server <c>bitlocker/apply-result</c>, answering the apply with the same correlation id.</summary>
public sealed record BitlockerApplyResult(bool Success, string? Error = null);

/// <summary>Server→agent <c>bitlocker/rotate</c>: the recovery-password protectors to replace.</summary>
public sealed record BitlockerRotateRequest(IReadOnlyList<string> ProtectorIds);

/// <summary>One replaced protector.</summary>
public sealed record BitlockerRotatedProtector(string OldProtectorId, string NewProtectorId);

/// <summary>Agent→server <c>bitlocker/rotate-result</c>; the new keys come as a <c>bitlocker/escrow</c> with the rotate's correlation id.</summary>
public sealed record BitlockerRotateResult(IReadOnlyList<BitlockerRotatedProtector>? Rotated, string? Error = null);

/// <summary>Reading the agent's answers and hashing the desired state, with <see cref="BitlockerPolicyJson"/>'s options.</summary>
public static class BitlockerWire
{
    /// <summary>Null for a blank or malformed payload.</summary>
    public static T? Parse<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, BitlockerPolicyJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The desired state as one comparable value: SHA-256 over the apply as it is sent, the PIN left out so no
    /// digest of it is stored.
    /// </summary>
    public static string Hash(BitlockerApplyRequest request) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BitlockerPolicyJson.Serialize(request with { Pin = null })))).ToLowerInvariant();
}

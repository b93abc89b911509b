/*
 * Immutable outcome of a certificate check: a validity flag plus error messages, created through
 * Valid() or Failed().
 */
namespace Cerberus.Crypto.Validation;

/// <summary>Certificate validation result</summary>
public record CertificateValidationResult
{
    public bool IsValid { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result from Valid() never has a null Errors list.
    /// </summary>
    public string[] Errors { get; init; } = [];

    public static CertificateValidationResult Valid() => new() { IsValid = true };
    public static CertificateValidationResult Failed(params string[] errors) => 
        new() { IsValid = false, Errors = errors };
}

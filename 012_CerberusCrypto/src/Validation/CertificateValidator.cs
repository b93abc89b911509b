/*
 * Checks that a license certificate chains to a given CA certificate, and reads the license fields
 * stored in the certificate's custom extensions. ValidateChain builds an X509Chain that trusts
 * only the supplied CA and returns the chain status texts on failure. It then confirms that the
 * chain's last element has the CA's thumbprint. DecodeLicenseInfo reads each extension by OID
 * through the shared codec and combines those values with the certificate's serial number, names
 * and validity dates. ValidateAndDecode runs the two in that order and decodes only after the
 * chain has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Cerberus.Core.Models;
using Cerberus.Crypto.Extensions;

namespace Cerberus.Crypto.Validation;

public class CertificateValidator
{
    private readonly OidExtensionCodec _codec;

    /// <summary>Creates a certificate validator backed by the supplied <see cref="OidExtensionCodec"/>.</summary>
    public CertificateValidator(OidExtensionCodec codec)
    {
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
    }

    /// <summary>
    /// Validate license certificate chains to CA certificate.
    /// Returns ValidationResult.Valid or Failed with error details.
    /// </summary>
    public CertificateValidationResult ValidateChain(X509Certificate2 licenseCert, X509Certificate2 caCert)
    {
        ArgumentNullException.ThrowIfNull(licenseCert);
        ArgumentNullException.ThrowIfNull(caCert);

        using var chain = new X509Chain();
        // Revocation status is not consulted, so a revoked license certificate still passes as
        // long as the chain itself builds.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // With CustomRootTrust only certificates in CustomTrustStore can serve as the root, so the
        // machine's trusted roots are ignored and the given CA is the sole anchor.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(caCert);

        // Build returns false for any chain status problem, including a validity period that does
        // not cover the current time.
        var isValid = chain.Build(licenseCert);
        
        if (!isValid)
        {
            var errors = chain.ChainStatus
                .Select(s => s.StatusInformation)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray();
            
            // When every status text is blank, a generic message is used instead, so a failed
            // result always carries at least one error.
            return CertificateValidationResult.Failed(errors.Length > 0 ? errors : new[] { "Chain validation failed with no specific status information." });
        }

        // Verify chain terminates at expected CA (matching thumbprint)
        var rootEl = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
        // The last chain element is the root; comparing thumbprints ties success to this exact CA
        // certificate.
        if (rootEl.Thumbprint != caCert.Thumbprint)
        {
            return CertificateValidationResult.Failed("Chain did not terminate at the expected Cerberus CA");
        }

        return CertificateValidationResult.Valid();
    }

    /// <summary>Decode license metadata from certificate extensions</summary>
    public LicenseInfo DecodeLicenseInfo(X509Certificate2 licenseCert)
    {
        ArgumentNullException.ThrowIfNull(licenseCert);

        // Decode extensions
        var licenseId = _codec.DecodeUtf8String(licenseCert, "1.3.6.1.4.1.66965.10.1.1");
        var typeStr = _codec.DecodeUtf8String(licenseCert, "1.3.6.1.4.1.66965.10.1.2");
        // Enum.Parse throws ArgumentException for a name that is not defined in LicenseType.
        var type = Enum.Parse<Core.Enums.LicenseType>(typeStr);
        // DecodeInteger casts the BigInteger to int, so a stored value outside the int range
        // throws OverflowException.
        var graceDays = _codec.DecodeInteger(licenseCert, "1.3.6.1.4.1.66965.10.1.3");
        // If the extension is missing, the codec throws InvalidOperationException; only a JSON
        // null here falls back to an empty list.
        var products = _codec.DecodeJson<List<ProductInfo>>(licenseCert, "1.3.6.1.4.1.66965.10.2.0") ?? new List<ProductInfo>();
        var customer = _codec.DecodeJson<CustomerInfo>(licenseCert, "1.3.6.1.4.1.66965.10.3.0") ?? new CustomerInfo();
        // Metadata has no fallback, so a JSON null leaves it null in the result.
        var metadata = _codec.DecodeJson<LicenseMetadata>(licenseCert, "1.3.6.1.4.1.66965.10.4.0");

        // NotBefore and NotAfter come back as local DateTime values, so they are converted to UTC
        // and wrapped with a zero offset.
        return new LicenseInfo
        {
            LicenseId = licenseId,
            Type = type,
            GracePeriodDays = graceDays,
            Products = products,
            Customer = customer,
            Metadata = metadata,
            SerialNumber = licenseCert.SerialNumber,
            Thumbprint = licenseCert.Thumbprint,
            IssuerName = licenseCert.Issuer,
            SubjectName = licenseCert.Subject,
            NotBefore = new DateTimeOffset(licenseCert.NotBefore.ToUniversalTime(), TimeSpan.Zero),
            NotAfter = new DateTimeOffset(licenseCert.NotAfter.ToUniversalTime(), TimeSpan.Zero)
        };
    }

    /// <summary>Combined validation + decoding that requires chain validity and returns typed object</summary>
    public (CertificateValidationResult Result, LicenseInfo? Info) ValidateAndDecode(
        X509Certificate2 licenseCert, X509Certificate2 caCert)
    {
        var chainResult = ValidateChain(licenseCert, caCert);
        // A failed chain result is returned unchanged, and no extension is read.
        if (!chainResult.IsValid) return (chainResult, null);

        var info = DecodeLicenseInfo(licenseCert);
        return (CertificateValidationResult.Valid(), info);
    }
}

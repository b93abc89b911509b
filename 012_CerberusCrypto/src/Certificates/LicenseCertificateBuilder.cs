using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cerberus.Core.Models;
using Cerberus.Crypto.Extensions;

namespace Cerberus.Crypto.Certificates;

/// <summary>
/// Request to issue a new license certificate.
/// Define the licensee, validity period, and license metadata.
/// </summary>
public record LicenseCertificateRequest
{
    /// <summary>Unique license identifier (typically UUID).</summary>
    public required string LicenseId { get; init; }

    /// <summary>License type.</summary>
    public required Core.Enums.LicenseType LicenseType { get; init; }

    /// <summary>Grace period in days.</summary>
    public required int GracePeriodDays { get; init; }

    /// <summary>License start date (UTC).</summary>
    public required DateTimeOffset LicenseStart { get; init; }

    /// <summary>License expiry date (UTC).</summary>
    public required DateTimeOffset LicenseExpiry { get; init; }

    /// <summary>Customer organization or person name (appears in certificate CN).</summary>
    public required string CustomerName { get; init; }

    /// <summary>Customer organization (appears in certificate O).</summary>
    public required string CustomerOrganization { get; init; }

    /// <summary>Products included in this license.</summary>
    public required List<ProductInfo> Products { get; init; }

    /// <summary>Customer contact information.</summary>
    public required CustomerInfo Customer { get; init; }

    /// <summary>Optional extended metadata (JSON-serializable).</summary>
    public LicenseMetadata? Metadata { get; init; }
}

/// <summary>
/// Builds license certificates signed by the Cerberus CA using X.509 v3 + ASN.1-encoded extensions.
/// </summary>
public class LicenseCertificateBuilder
{
    private readonly OidExtensionCodec _codec;

    /// <summary>Creates a new builder using the supplied OID extension codec.</summary>
    public LicenseCertificateBuilder(OidExtensionCodec codec)
    {
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
    }

    /// <summary>Generate a new license certificate signed by the CA.</summary>
    public X509Certificate2 GenerateLicenseCertificate(
        LicenseCertificateRequest request,
        X509Certificate2 caCertWithPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(caCertWithPrivateKey);

        if (!caCertWithPrivateKey.HasPrivateKey)
        {
            throw new ArgumentException("CA certificate must have a private key for signing.", nameof(caCertWithPrivateKey));
        }

        // A fresh key pair is made for each licence; its private part is disposed here and never
        // exported, so the certificate is kept only for its public data.
        using var licenseKey = RSA.Create(2048);

        var subjectBuilder = new X500DistinguishedNameBuilder();
        subjectBuilder.AddCommonName(request.CustomerName);
        subjectBuilder.AddOrganizationName(request.CustomerOrganization);
        var subject = subjectBuilder.Build();
        // The licence is self-described as signed with SHA-512 and PKCS#1 v1.5; the CA signs with
        // the same padding below.
        var req = new CertificateRequest(subject, licenseKey, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);

        // Basic constraints: NOT a CA
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false,
            hasPathLengthConstraint: false,
            pathLengthConstraint: 0,
            critical: true));

        // Key usage: Digital signature only
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature,
            critical: true));

        // Custom Cerberus extensions
        req.CertificateExtensions.Add(_codec.EncodeLicenseId(request.LicenseId));
        req.CertificateExtensions.Add(_codec.EncodeLicenseType(request.LicenseType));
        req.CertificateExtensions.Add(_codec.EncodeGracePeriodDays(request.GracePeriodDays));
        req.CertificateExtensions.Add(_codec.EncodeProducts(request.Products));
        req.CertificateExtensions.Add(_codec.EncodeCustomer(request.Customer));
        // The metadata extension is always written, with an empty object when none is given,
        // because decoding throws when it is absent.
        req.CertificateExtensions.Add(_codec.EncodeMetadata(request.Metadata ?? new LicenseMetadata()));

        // Sign with CA certificate
        // Random 16-byte serial number.
        var serialNumber = RandomNumberGenerator.GetBytes(16);

        // The start is moved back five minutes so that a verifier whose clock runs slightly behind
        // does not reject a new licence; e.g. a 12:00 start becomes 11:55.
        var notBefore = request.LicenseStart.AddMinutes(-5); // 5-minute clock skew tolerance

        // Use the CA's private key for signing
        using var caPrivateKey = caCertWithPrivateKey.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("CA certificate does not have an RSA private key.");
        // The issuer name is taken from the CA subject so chain building can match the licence to
        // the CA certificate; Create throws if notBefore is after the expiry or falls outside the
        // CA's validity.
        var certificate = req.Create(
            caCertWithPrivateKey,
            notBefore,
            request.LicenseExpiry,
            serialNumber);

        return certificate;
    }

    /// <summary>Export license certificate to DER (binary X.509) format.</summary>
    public byte[] ExportDer(X509Certificate2 licenseCert)
    {
        ArgumentNullException.ThrowIfNull(licenseCert);
        return licenseCert.RawData;
    }

    /// <summary>Export license certificate to PEM (text) format as a UTF-8 string.</summary>
    public string ExportPem(X509Certificate2 licenseCert)
    {
        ArgumentNullException.ThrowIfNull(licenseCert);
        return licenseCert.ExportCertificatePem();
    }

    /// <summary>Save license certificate to file (PEM or DER).</summary>
    public void SaveToFile(X509Certificate2 licenseCert, string filePath, bool usePem = false)
    {
        ArgumentNullException.ThrowIfNull(licenseCert);
        ArgumentNullException.ThrowIfNull(filePath);

        if (usePem)
        {
            // WriteAllText writes UTF-8 without a BOM and overwrites an existing file.
            File.WriteAllText(filePath, ExportPem(licenseCert));
        }
        else
        {
            File.WriteAllBytes(filePath, ExportDer(licenseCert));
        }
    }
}

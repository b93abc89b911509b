using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cerberus.Core.Models;

namespace Cerberus.Crypto.Ca;

/// <summary>
/// Certificate Authority operations — generate CA, load for signing, export public cert.
/// </summary>
public class CertificateAuthority
{
    /// <summary>
    /// The key storage holds the passphrase-based encryption used both when generating and when
    /// loading, so a blob only decrypts through a compatible storage instance.
    /// </summary>
    private readonly CaKeyStorage _keyStorage;

    /// <summary>
    /// Initializes a new instance of <see cref="CertificateAuthority"/> with the specified key storage.
    /// </summary>
    /// <param name="keyStorage">The CA key storage service for encrypting and decrypting private keys.</param>
    public CertificateAuthority(CaKeyStorage keyStorage)
    {
        // A null storage is rejected at construction, so GenerateCa and LoadCaForSigning never
        // fail later on a missing dependency.
        _keyStorage = keyStorage ?? throw new ArgumentNullException(nameof(keyStorage));
    }

    /// <summary>
    /// Generates a new self-signed CA certificate with RSA 4096 key.
    /// </summary>
    /// <param name="commonName">The Common Name (CN) for the CA certificate (e.g., "Cerberus Root CA").</param>
    /// <param name="organization">The Organization (O) for the CA certificate.</param>
    /// <param name="validityYears">Number of years the CA certificate should be valid.</param>
    /// <param name="passphrase">The passphrase used to encrypt the CA private key.</param>
    /// <returns>An <see cref="CaGenerationResult"/> containing the public certificate and encrypted private key.</returns>
    /// <remarks>
    /// CA certificates include:
    /// <list type="bullet">
    /// <item>RSA 4096-bit key for signing</item>
    /// <item>SHA-512 hash algorithm</item>
    /// <item>KeyUsage extension for certificate signing (CrlSign, KeyCertSign)</item>
    /// <item>Basic Constraints with CA flag set to true</item>
    /// <item>Subject Key Identifier for certificate chain building</item>
    /// </list>
    /// </remarks>
    public CaGenerationResult GenerateCa(
        string commonName,
        string organization,
        int validityYears,
        string passphrase)
    {
        // Generate RSA 4096 key
        using var rsa = RSA.Create(4096);

        // Create DN: CN=<commonName>, O=<organization>
        var subjectDnBuilder = new X500DistinguishedNameBuilder();
        subjectDnBuilder.AddCommonName(commonName);
        subjectDnBuilder.AddOrganizationName(organization);
        var subjectDn = subjectDnBuilder.Build();

        // Create CA certificate request
        var request = new CertificateRequest(
            subjectDn,
            rsa,
            HashAlgorithmName.SHA512,
            RSASignaturePadding.Pkcs1);

        // Add CA-specific extensions
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true,
            hasPathLengthConstraint: false,
            pathLengthConstraint: 0,
            critical: true));

        // Only certificate and CRL signing are allowed, so a compliant verifier rejects this key
        // for TLS or data signing even though it is RSA.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
            critical: true));

        // The Subject Key Identifier is derived from the request's public key, so certificates
        // issued by this CA can carry a matching Authority Key Identifier for chain building.
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(
            request.PublicKey,
            critical: false));

        // Set validity dates
        var notBefore = DateTimeOffset.UtcNow;
        // AddYears keeps the calendar day, so notBefore 2024-02-29 plus 1 year gives 2025-02-28; a
        // negative or zero validityYears yields notAfter at or before notBefore, and
        // CreateSelfSigned rejects that with an ArgumentException.
        var notAfter = notBefore.AddYears(validityYears);

        // Self-sign the certificate
        using var certWithKey = request.CreateSelfSigned(notBefore, notAfter);

        // Encrypt the private key
        var encryptedPrivateKey = _keyStorage.EncryptPrivateKey(rsa, passphrase);

        // Create a new certificate instance that doesn't own the RSA key.
        // This ensures the result contains only the public key, not the private key.
        var publicCert = X509CertificateLoader.LoadCertificate(certWithKey.RawData);

        // The caller owns both the returned certificate and the key bytes; the RSA key itself is
        // disposed when this method returns.
        return new CaGenerationResult(publicCert, encryptedPrivateKey);
    }

    /// <summary>
    /// Loads a CA certificate with its private key for certificate signing operations.
    /// </summary>
    /// <param name="publicCert">The public CA certificate.</param>
    /// <param name="encryptedPrivateKey">The encrypted private key blob.</param>
    /// <param name="passphrase">The passphrase used to decrypt the private key.</param>
    /// <returns>A complete CA certificate with private key, ready for signing operations.</returns>
    /// <exception cref="CryptographicException">
    /// Thrown if the passphrase is incorrect or the private key data has been modified.
    /// </exception>
    public X509Certificate2 LoadCaForSigning(
        X509Certificate2 publicCert,
        byte[] encryptedPrivateKey,
        string passphrase)
    {
        // Decrypt the private key
        using var rsa = _keyStorage.DecryptPrivateKey(encryptedPrivateKey, passphrase);

        // CopyWithPrivateKey throws if the decrypted key does not match the certificate's public
        // key, so a blob paired with the wrong certificate fails here rather than producing a
        // certificate that signs with a mismatched key.
        return publicCert.CopyWithPrivateKey(rsa);
    }

    /// <summary>
    /// Exports the public CA certificate as PEM-encoded string.
    /// </summary>
    /// <param name="cert">The certificate to export.</param>
    /// <returns>PEM-encoded certificate with "-----BEGIN CERTIFICATE-----" headers.</returns>
    public string ExportPublicCertificatePem(X509Certificate2 cert)
    {
        // Only the public certificate is written; any private key attached to the instance is not
        // exported.
        return cert.ExportCertificatePem();
    }

    /// <summary>
    /// Exports the public CA certificate in binary DER format.
    /// </summary>
    /// <param name="cert">The certificate to export.</param>
    /// <returns>DER-encoded certificate bytes.</returns>
    public byte[] ExportPublicCertificateDer(X509Certificate2 cert)
    {
        // RawData is the DER encoding the certificate was loaded from, returned without
        // re-encoding.
        return cert.RawData;
    }

    /// <summary>
    /// Gets information about a CA certificate.
    /// </summary>
    /// <param name="cert">The CA certificate.</param>
    /// <returns>Information about the CA certificate including subject, validity dates, and key size.</returns>
    public CaInfo GetCaInfo(X509Certificate2 cert)
    {
        // Dates are normalised to UTC with a zero offset, because X509Certificate2 reports
        // NotBefore and NotAfter in local time.
        return new CaInfo
        {
            SubjectName = cert.Subject,
            Thumbprint = cert.Thumbprint,
            NotBefore = new DateTimeOffset(cert.NotBefore.ToUniversalTime(), TimeSpan.Zero),
            NotAfter = new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero),
            KeySizeBits = cert.PublicKey.GetRSAPublicKey()?.KeySize ?? 0
        };
    }
}

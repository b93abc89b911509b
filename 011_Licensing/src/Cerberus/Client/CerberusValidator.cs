using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Cerberus.Core.Models;
using Cerberus.Crypto.Extensions;
using Cerberus.Crypto.Validation;
using Licensing;

namespace Cerberus.Client;

/// <summary>
/// Validator for loading and validating Cerberus licenses.
/// </summary>
public static class CerberusValidator
{
    /// <summary>
    /// Loads and validates a license file, returning a license context.
    /// </summary>
    /// <param name="licenseFilePath">Path to the license file (.cer format).</param>
    /// <param name="caCertificatePem">PEM-encoded CA certificate used to validate the license.</param>
    /// <param name="productCode">The product code to extract from the license.</param>
    /// <returns>
    /// An <see cref="ICerberusLicense"/> instance representing the license state.
    /// Never throws; returns an invalid context on any error.
    /// </returns>
    public static Cerberus.Core.Interfaces.ICerberusLicense Load(string licenseFilePath, string caCertificatePem, string productCode) =>
        Load(licenseFilePath, caCertificatePem, productCode, null);

    /// <summary>
    /// Loads and validates a license file with optional hardware binding enforcement.
    /// </summary>
    /// <param name="licenseFilePath">Path to the license file (.cer format).</param>
    /// <param name="caCertificatePem">PEM-encoded CA certificate used to validate the license.</param>
    /// <param name="productCode">The product code to extract from the license.</param>
    /// <param name="options">Optional configuration for hardware binding enforcement.</param>
    /// <returns>
    /// An <see cref="ICerberusLicense"/> instance representing the license state.
    /// Never throws; returns an invalid context on any error.
    /// </returns>
    public static Cerberus.Core.Interfaces.ICerberusLicense Load(string licenseFilePath, string caCertificatePem, string productCode, CerberusOptions? options)
    {
        // Computed before the try so the fallback unlicensed result still carries the machine id.
        var machineId = MachineFingerprint.GetMachineId();
        try
        {
            using var caCert = ParseCaCertificate(caCertificatePem);
            using var leafCert = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(licenseFilePath));

            // A certificate not issued by the given CA is reported as unlicensed instead of
            // decoded.
            if (!VerifyChainSignature(leafCert, caCert))
                return LicenseState.CreateUnlicensed(machineId);

            var validator = new CertificateValidator(new OidExtensionCodec());
            var licenseInfo = validator.DecodeLicenseInfo(leafCert);
            // Product codes match without case; a missing match leaves productInfo null, which
            // LicenseState turns into unlicensed.
            var productInfo = licenseInfo.Products.FirstOrDefault(p => string.Equals(p.Code, productCode, StringComparison.OrdinalIgnoreCase));

            // Clock tampering check
            bool clockTamper = false;
            try
            {
                // The high-water mark file lives next to the license unless HwmDirectory is set;
                // "." covers a bare or root path.
                var dir = options?.HwmDirectory ?? Path.GetDirectoryName(licenseFilePath) ?? ".";
                (clockTamper, _) = new HighWaterMark().CheckClock(dir, machineId);
            }
            catch { /* fail-open */ }

            // Version check
            var versionAllowed = VersionChecker.IsVersionCompatible(productInfo?.MaxVersion, options?.ApplicationVersion);
            
            // Hardware check
            var enforceHardware = options?.EnforceHardwareBinding ?? false;
            var hardwareMatch = true;
            
            // Hardware is compared only when enforcement is on and the product names a HardwareId;
            // otherwise the match stays true.
            if (enforceHardware)
            {
                // Check if the product has a hardware ID constraint
                var productHardwareId = productInfo?.HardwareId;
                
                if (!string.IsNullOrEmpty(productHardwareId))
                {
                    // Product requires a specific machine - check if it matches THIS machine
                    hardwareMatch = string.Equals(productHardwareId, machineId, StringComparison.OrdinalIgnoreCase);
                }
                // else: Product is floating license - hardware match is always true (enforcement ON but product is floating)
            }
            // else: Hardware binding not enforced - hardware match is always true

            return new LicenseState(true, licenseInfo, productInfo, clockTamper, versionAllowed, hardwareMatch, enforceHardware, machineId);
        }
        catch
        {
            // Any failure to read, parse or decode, including a bad PEM or missing file, becomes
            // an unlicensed result so Load never throws.
            return LicenseState.CreateUnlicensed(machineId);
        }
    }

    /// <summary>
    /// Inspects a license file and returns the decoded license information.
    /// Useful for diagnostics and tooling.
    /// </summary>
    /// <param name="licenseFilePath">Path to the license file (.cer format).</param>
    /// <param name="caCertificatePem">PEM-encoded CA certificate used to validate the license.</param>
    /// <returns>
    /// The decoded <see cref="LicenseInfo"/>, or an empty instance if inspection fails.
    /// </returns>
    public static LicenseInfo Inspect(string licenseFilePath, string caCertificatePem)
    {
        try
        {
            using var caCert = ParseCaCertificate(caCertificatePem);
            using var leafCert = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(licenseFilePath));

            if (!VerifyChainSignature(leafCert, caCert))
                return new LicenseInfo();

            var validator = new CertificateValidator(new OidExtensionCodec());
            return validator.DecodeLicenseInfo(leafCert);
        }
        catch
        {
            return new LicenseInfo();
        }
    }

    private static X509Certificate2 ParseCaCertificate(string pem)
    {
        // Strips only the armor lines and line breaks; other whitespace or a second certificate in
        // the PEM makes FromBase64String throw.
        var base64 = pem.Replace("-----BEGIN CERTIFICATE-----", "", StringComparison.Ordinal)
                        .Replace("-----END CERTIFICATE-----", "", StringComparison.Ordinal)
                        .Replace("\r", "", StringComparison.Ordinal)
                        .Replace("\n", "", StringComparison.Ordinal)
                        .Trim();

        var bytes = Convert.FromBase64String(base64);
        return X509CertificateLoader.LoadCertificate(bytes);
    }

    private static bool VerifyChainSignature(X509Certificate2 leafCert, X509Certificate2 caCert)
    {
        using var chain = new X509Chain();
        // Revocation is not checked, and expiry is left to LicenseState's grace logic rather than
        // failing the chain build.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(caCert);
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;

        var built = chain.Build(leafCert);
        if (!built)
            return false;

        // The last chain element is the root; comparing its thumbprint confirms the chain ended at
        // this CA and not another anchor.
        var root = chain.ChainElements[^1].Certificate;
        if (root.Thumbprint != caCert.Thumbprint)
            return false;

        return true;
    }
}

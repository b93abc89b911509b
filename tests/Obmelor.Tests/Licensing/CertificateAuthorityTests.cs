using System.Security.Cryptography.X509Certificates;
using Cerberus.Core.Enums;
using Cerberus.Core.Models;
using Cerberus.Crypto.Ca;
using Cerberus.Crypto.Certificates;
using Cerberus.Crypto.Extensions;
using Cerberus.Crypto.Validation;

namespace Obmelor.Tests.Licensing;

/// <summary>
/// The issuer-side tooling of Cerberus.Crypto on its own; nothing here reaches CerberusValidator.
/// </summary>
public class CertificateAuthorityTests
{
    /// <summary>
    /// Shared by all tests; each test makes its own CA.
    /// </summary>
    private static readonly CertificateAuthority Ca = new(new CaKeyStorage());
    private static readonly LicenseCertificateBuilder Builder = new(new OidExtensionCodec());
    private static readonly CertificateValidator Validator = new(new OidExtensionCodec());

    private static X509Certificate2 NewCa(string name, string passphrase = "pass")
    {
        // A one-year CA, so a licence may not run past a year from now.
        var result = Ca.GenerateCa(name, "Obmelor Tests", validityYears: 1, passphrase);
        return Ca.LoadCaForSigning(result.PublicCertificate, result.EncryptedPrivateKey, passphrase);
    }

    /// <summary>
    /// The builder backs the start off five minutes and refuses dates outside the CA's validity,
    /// so a licence under a CA made just now starts five minutes from now.
    /// </summary>
    private static LicenseCertificateRequest Request(DateTimeOffset start, DateTimeOffset expiry) => new()
    {
        LicenseId = "lic-1",
        LicenseType = LicenseType.Standard,
        GracePeriodDays = 7,
        LicenseStart = start,
        LicenseExpiry = expiry,
        CustomerName = "Cust",
        CustomerOrganization = "Cust Org",
        Products = [new ProductInfo { Code = "obmelor", MaxVersion = "2.0", Features = new() { ["bios"] = true }, Limits = new() { ["Agents"] = 50 } }],
        Customer = new CustomerInfo { Name = "Cust" }
    };

    [Fact]
    public void IssuedLicence_ChainsToItsCa_AndDecodesBack()
    {
        using var ca = NewCa("Test CA");
        var info = Ca.GetCaInfo(ca);
        // The CA is generated with a 4096-bit key.
        Assert.Equal(4096, info.KeySizeBits);
        Assert.Equal(ca.Thumbprint, info.Thumbprint);

        // Five minutes ahead, matching the builder's back-off under a CA made just now.
        var start = DateTimeOffset.UtcNow.AddMinutes(5);
        var expiry = start.AddMonths(6);
        using var issued = Builder.GenerateLicenseCertificate(Request(start, expiry), ca);
        // Strips the PEM armour lines and decodes the base64, so the exported PEM loads back as
        // the same certificate.
        using var licence = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(
            string.Concat(Builder.ExportPem(issued).Split('\n').Where(l => !l.StartsWith("-----")))));
        // Only the CA's public certificate is used to check the chain.
        using var caPublic = X509CertificateLoader.LoadCertificate(Ca.ExportPublicCertificateDer(ca));

        Assert.True(Validator.ValidateChain(licence, caPublic).IsValid);
        var decoded = Validator.DecodeLicenseInfo(licence);
        Assert.Equal(("lic-1", LicenseType.Standard, 7, "Cust"), (decoded.LicenseId, decoded.Type, decoded.GracePeriodDays, decoded.Customer.Name));
        var product = Assert.Single(decoded.Products);
        Assert.Equal(("obmelor", "2.0", true, 50), (product.Code, product.MaxVersion, product.Features!["bios"], product.Limits!["Agents"]));
        Assert.NotNull(decoded.Metadata);
        Assert.Equal("CN=Cust, O=Cust Org", decoded.SubjectName);
        Assert.Equal(ca.Subject, decoded.IssuerName);
        // Compared in whole seconds, the precision an X.509 date keeps.
        Assert.Equal(expiry.ToUnixTimeSeconds(), decoded.NotAfter.ToUnixTimeSeconds());

        // A comma or an equals sign in a name stands in the subject as given.
        var named = Ca.GenerateCa("Test CA", "Obmelor, Tests", validityYears: 1, "pass");
        using var namedCa = Ca.LoadCaForSigning(named.PublicCertificate, named.EncryptedPrivateKey, "pass");
        using var namedLicence = Builder.GenerateLicenseCertificate(
            Request(DateTimeOffset.UtcNow.AddMinutes(5), expiry) with { CustomerName = "Cust=1", CustomerOrganization = "Cust, Inc." }, namedCa);
        // Values with a comma or an equals sign are quoted in the distinguished name.
        Assert.Equal(("CN=Test CA, O=\"Obmelor, Tests\"", "CN=\"Cust=1\", O=\"Cust, Inc.\""), (namedCa.Subject, namedLicence.Subject));
    }

    [Fact]
    public void Refuses_ForeignCa_WrongPassphrase_AndLicenceOutlivingTheCa()
    {
        using var ca = NewCa("Test CA");
        using var foreign = NewCa("Foreign CA");
        var start = DateTimeOffset.UtcNow.AddMinutes(5);
        using var licence = Builder.GenerateLicenseCertificate(Request(start, start.AddMonths(1)), ca);

        Assert.False(Validator.ValidateChain(licence, foreign).IsValid);
        Assert.False(Validator.ValidateAndDecode(licence, foreign).Result.IsValid);
        // Three years runs past the one-year CA, so the builder refuses it.
        Assert.ThrowsAny<ArgumentException>(() => Builder.GenerateLicenseCertificate(Request(start, start.AddYears(3)), ca));

        var generated = Ca.GenerateCa("Locked CA", "Obmelor Tests", 1, "right");
        // The wrong passphrase cannot decrypt the CA's private key.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(
            () => Ca.LoadCaForSigning(generated.PublicCertificate, generated.EncryptedPrivateKey, "wrong"));
    }
}

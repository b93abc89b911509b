using System.Security.Cryptography.X509Certificates;
using Cerberus.Client;

namespace Obmelor.Tests.Licensing;

/// <summary>
/// Load and Inspect only ever see certificates of the machine's trust store here, never one made
/// by the tests, so no licence can pass.
/// </summary>
public class CerberusValidatorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obmelor-lic-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("missing")]
    [InlineData("not-a-certificate")]
    [InlineData("foreign-ca")]
    public void LoadAndInspect_AnswerUnlicensedAndEmpty(string licence)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        var roots = store.Certificates;
        // One root serves as the CA and another as the foreign certificate.
        Assert.True(roots.Count >= 2, "the test needs two certificates in the machine's trust store");
        // A real root as CA, so no licence the tests could make chains to it.
        var caPem = roots[0].ExportCertificatePem();
        var path = Path.Combine(_dir, "licence.cer");
        // "missing" writes no file at all.
        if (licence == "not-a-certificate")
            File.WriteAllText(path, "not a certificate");
        else if (licence == "foreign-ca")
            File.WriteAllBytes(path, roots[1].RawData);

        // The high-water-mark files go to the temporary directory, which Dispose removes.
        var state = CerberusValidator.Load(path, caPem, "obmelor", new CerberusOptions { HwmDirectory = _dir });
        var info = CerberusValidator.Inspect(path, caPem);

        Assert.False(state.IsLicensed);
        // An unlicensed state also reads as expired.
        Assert.True(state.IsExpired);
        Assert.Equal(string.Empty, state.LicenseId);
        Assert.Empty(info.LicenseId);
        Assert.Empty(info.Products);
    }
}

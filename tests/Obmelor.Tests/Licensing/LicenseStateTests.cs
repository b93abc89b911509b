using Cerberus.Core.Enums;
using Cerberus.Core.Models;
using Licensing;

namespace Obmelor.Tests.Licensing;

/// <summary>
/// LicenseState's rules, built directly from decoded values; no certificate is involved.
/// </summary>
public class LicenseStateTests
{
    private static readonly ProductInfo Product = new()
    {
        Code = "obmelor",
        MaxVersion = "*",
        Features = new() { ["Bios"] = true, ["Power"] = false },
        Limits = new() { ["Agents"] = 5 }
    };

    private static LicenseInfo Info(double expiresInDays, int graceDays) => new()
    {
        LicenseId = "lic-1",
        Type = LicenseType.Standard,
        GracePeriodDays = graceDays,
        Products = [Product],
        Customer = new CustomerInfo { Name = "Cust" },
        NotAfter = DateTimeOffset.UtcNow.AddDays(expiresInDays)
    };

    [Theory]
    [InlineData(10.5, 0, true, false, false, 10)]
    [InlineData(-2, 7, true, false, true, null)]
    [InlineData(-10, 7, false, true, false, null)]
    public void Expiry_AndGracePeriod(double expiresInDays, int graceDays, bool licensed, bool expired, bool inGrace, int? daysLeft)
    {
        var state = new LicenseState(true, Info(expiresInDays, graceDays), Product, false, true, true, false, "m");

        Assert.Equal((licensed, expired, inGrace, daysLeft), (state.IsLicensed, state.IsExpired, state.IsInGracePeriod, state.DaysUntilExpiry));
        Assert.Equal(("Standard", "Cust", "lic-1"), (state.LicenseType, state.CustomerName, state.LicenseId));
    }

    [Fact]
    public void LimitsAndFeatures_IgnoreCase_AndTreatUndefinedDifferently()
    {
        var state = new LicenseState(true, Info(30, 0), Product, false, true, true, false, "m");

        Assert.True(state.IsWithinLimit("agents", 5));
        Assert.False(state.IsWithinLimit("AGENTS", 6));
        Assert.True(state.IsWithinLimit("Users", 1000));
        Assert.Equal((5, 0), (state.GetLimit("agents"), state.GetLimit("Users")));
        Assert.True(state.IsFeatureEnabled("bios"));
        Assert.False(state.IsFeatureEnabled("Power"));
        Assert.False(state.IsFeatureEnabled("Sysmon"));
    }

    [Theory]
    [InlineData(true, true, true, false, true)]
    [InlineData(true, false, true, false, false)]
    [InlineData(true, true, false, true, false)]
    [InlineData(true, true, false, false, true)]
    [InlineData(false, true, true, false, false)]
    public void Licensed_NeedsValidChainAllowedVersionAndEnforcedHardwareMatch(bool valid, bool versionAllowed, bool hardwareMatch, bool enforce, bool licensed)
    {
        var state = new LicenseState(valid, Info(30, 0), Product, clockTamper: true, versionAllowed, hardwareMatch, enforce, "m");

        Assert.Equal(licensed, state.IsLicensed);
        Assert.True(state.ClockTamperDetected);
    }

    [Fact]
    public void MissingProduct_OrInfo_IsUnlicensed_AndRestrictionsAreReported()
    {
        Assert.False(new LicenseState(true, Info(30, 0), null, false, true, true, false, "m").IsLicensed);
        var unlicensed = LicenseState.CreateUnlicensed("m");
        Assert.Equal((false, true, "m"), (unlicensed.IsLicensed, unlicensed.IsExpired, unlicensed.MachineId));
        Assert.Empty(unlicensed.GetLicenseInfo().LicenseId);

        var bound = new ProductInfo { Code = "obmelor", MaxVersion = "2.0", HardwareId = "abc" };
        var restricted = new LicenseState(true, Info(30, 0), bound, false, true, true, false, "m");
        var open = new LicenseState(true, Info(30, 0), Product, false, true, true, false, "m");
        Assert.Equal((true, true), (restricted.IsVersionRestricted, restricted.IsHardwareBound));
        Assert.Equal((false, false), (open.IsVersionRestricted, open.IsHardwareBound));
    }
}

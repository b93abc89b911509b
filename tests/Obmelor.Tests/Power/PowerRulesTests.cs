/*
 * Tests the power module's pure rule functions directly, without a server: validation, clamping
 * and messages in PowerPolicyRules, single-setting classification in PowerDrift, and the
 * seconds-to-minutes conversion in PowerDisplay. Catalog entries are looked up by key once into
 * static fields and shared by several tests. The Check helper turns key/ac/dc tuples into a policy
 * request and returns only the error code, or null when the request passes.
 */
using Obmelor.Module.Power;

namespace Obmelor.Tests.Power;

/// <summary>The module's pure rules: policy validation, drift classification and the minute/second display.</summary>
public class PowerRulesTests
{
    /// <summary>
    /// ByKey returns null for an unknown key; the '!' assumes these three keys are in the catalog,
    /// and a missing one would fail in the tests that use it.
    /// </summary>
    private static readonly PowerSetting DisplayOff = PowerCatalog.ByKey("DisplayOff")!;
    private static readonly PowerSetting LidClose = PowerCatalog.ByKey("LidClose")!;
    private static readonly PowerSetting Brightness = PowerCatalog.ByKey("DisplayBrightness")!;

    /// <summary>
    /// Each tuple becomes one entry in the values dictionary, so ToDictionary throws if a test
    /// passes the same key twice. '?.Error' yields null when Check returns null, meaning the
    /// request passed.
    /// </summary>
    private static PowerInputError? Check(string name, string? description = null, params (string Key, int? Ac, int? Dc)[] values) =>
        PowerPolicyRules.Check(new PowerPolicyRequest(name, description, true,
            values.ToDictionary(v => v.Key, v => new PowerValue(v.Ac, v.Dc))))?.Error;

    [Fact]
    public void PolicyRules_RefuseTheFirstBrokenRule()
    {
        // Valid edges: DisplayOff at 0 and 18000 seconds, LidClose choice 3, and brightness 100
        // with ac left unmanaged.
        Assert.Null(Check("Office", null, ("DisplayOff", 0, 18000), ("LidClose", 3, null), ("DisplayBrightness", null, 100)));
        // A null values map is accepted.
        Assert.Null(PowerPolicyRules.Check(new PowerPolicyRequest("Office", null, true, null)));

        // A whitespace-only name is refused as missing rather than passing as a name.
        Assert.Equal(PowerInputError.NameRequired, Check("  "));
        Assert.Equal(PowerInputError.NameTooLong, Check(new string('n', 101)));
        Assert.Equal(PowerInputError.DescriptionTooLong, Check("Office", new string('d', 501)));
        // Keys are case-sensitive: 'displayoff' is unknown even though 'DisplayOff' is in the
        // catalog.
        Assert.Equal(PowerInputError.UnknownSettingKey, Check("Office", null, ("displayoff", 60, 60)));
        // The dc value of 18001 is one second over the DisplayOff maximum accepted above, and the
        // -1 brightness case shows that ac is checked too.
        Assert.Equal(PowerInputError.ValueOutOfRange, Check("Office", null, ("DisplayOff", 60, 18001)));
        Assert.Equal(PowerInputError.ValueOutOfRange, Check("Office", null, ("DisplayBrightness", -1, null)));
        // A choice takes only its own listed values: the lid cannot turn the display off, the power button can.
        Assert.Equal(PowerInputError.ValueOutOfRange, Check("Office", null, ("LidClose", 4, null)));
        Assert.Null(Check("Office", null, ("PowerButton", 4, null)));

        // Assignment requests go through their own Check overload: a 201-character target key is
        // too long, and a target kind cast from 7 is refused as InvalidValue.
        Assert.Equal(PowerInputError.TargetTooLong,
            PowerPolicyRules.Check(new PowerAssignmentRequest(1, PowerTargetKind.Tag, new string('t', 201)))?.Error);
        Assert.Equal(PowerInputError.InvalidValue,
            PowerPolicyRules.Check(new PowerAssignmentRequest(1, (PowerTargetKind)7, "lab"))?.Error);
        // SameName trims and ignores case; this is the rule behind the 409 for ' office ' in the
        // API test.
        Assert.True(PowerPolicyRules.SameName(" Office ", "office"));
    }

    [Fact]
    public void PolicyRules_ClampIntoBounds_AndDropAChoiceNotListed()
    {
        // Clamp pulls a number into the setting's bounds: 99999 comes down to 18000 and -5 goes up
        // to 0. A choice outside its list becomes null (unmanaged) rather than the nearest choice,
        // and null stays null.
        Assert.Equal(18000, PowerPolicyRules.Clamp(DisplayOff, 99999));
        Assert.Equal(0, PowerPolicyRules.Clamp(Brightness, -5));
        Assert.Null(PowerPolicyRules.Clamp(LidClose, 4));
        Assert.Equal(2, PowerPolicyRules.Clamp(LidClose, 2));
        Assert.Null(PowerPolicyRules.Clamp(DisplayOff, null));
        // The message names the setting's own unit, % here, where DisplayOff's message reads in
        // min.
        Assert.Equal("'DisplayBrightness' takes a value between 0 and 100 %, or null for unmanaged.",
            PowerPolicyRules.Message(new PowerInputProblem(PowerInputError.ValueOutOfRange, "DisplayBrightness")));
    }

    /// <summary>
    /// A fixed report time, so each row's minute offset gives an exact policy-change instant; only
    /// its distance to those offsets matters.
    /// </summary>
    private static readonly DateTime ReportedAt = new(2026, 1, 5, 10, 0, 0);

    /// <summary>
    /// Columns are desired ac and dc, battery present, reported outcome name (null for no report),
    /// reported ac and dc, minutes after the report that the policy changed, and the expected
    /// state. A policy changed one minute after a matching report gives NotReportedSince. A dc of
    /// 120 against a desired 300 is Drift with a battery, InSync without one, and InSync when dc is
    /// unmanaged.
    /// </summary>
    [Theory]
    [InlineData(null, null, true, "Reported", 600, 300, null, PowerDriftState.Unmanaged)]
    [InlineData(null, 300, false, "Reported", 600, null, null, PowerDriftState.Unmanaged)]
    [InlineData(600, 300, true, null, 0, 0, null, PowerDriftState.NotReported)]
    [InlineData(600, 300, true, "NotCapable", null, null, null, PowerDriftState.NotCapable)]
    [InlineData(600, 300, true, "PolicyManaged", 60, 60, 1, PowerDriftState.PolicyManaged)]
    [InlineData(600, 300, true, "Reported", 600, 300, 1, PowerDriftState.NotReportedSince)]
    [InlineData(600, 300, true, "Failed", 600, 300, -1, PowerDriftState.Failed)]
    [InlineData(600, 300, true, "Applied", 600, 300, -1, PowerDriftState.InSync)]
    [InlineData(600, 300, true, "Reported", 600, 120, null, PowerDriftState.Drift)]
    [InlineData(600, 300, false, "Reported", 600, 120, null, PowerDriftState.InSync)]
    [InlineData(600, null, true, "Reported", 600, 120, null, PowerDriftState.InSync)]
    public void Drift_ClassifiesOneSetting(int? ac, int? dc, bool hasBattery, string? outcome, int? actualAc, int? actualDc,
        int? policyChangedMinutesAfterReport, PowerDriftState expected)
    {
        // Both sides null means no desired value at all. The second row keeps a desired dc, yet
        // without a battery it is still Unmanaged.
        var desired = ac is null && dc is null ? null : new PowerValue(ac, dc);
        // Outcome names are parsed into PowerReportedOutcome, so each row's string must match a
        // member name exactly.
        var actual = outcome is null
            ? null
            : new PowerReportedValue("DisplayOff", actualAc, actualDc, Enum.Parse<PowerReportedOutcome>(outcome), ReportedAt);
        // A null offset passes no policy-change time.
        DateTime? changedAt = policyChangedMinutesAfterReport is { } m ? ReportedAt.AddMinutes(m) : null;

        Assert.Equal(expected, PowerDrift.Evaluate(desired, actual, hasBattery, changedAt));
    }

    [Fact]
    public void Display_TypesMinutesOverWireSeconds()
    {
        // 150 s shows as '2', so a partial minute is not rounded up. Brightness passes through as
        // typed, FromInput turns 2 minutes into 120 s and clamps 999 minutes to 18000 s, and empty
        // text means unmanaged.
        Assert.Equal("2", PowerDisplay.ToInput(DisplayOff, 150));
        Assert.Equal("", PowerDisplay.ToInput(DisplayOff, null));
        Assert.Equal("40", PowerDisplay.ToInput(Brightness, 40));
        Assert.Equal(120, PowerDisplay.FromInput(DisplayOff, "2"));
        Assert.Equal(18000, PowerDisplay.FromInput(DisplayOff, "999"));
        Assert.Null(PowerDisplay.FromInput(DisplayOff, ""));
        // Bounds are given in the unit the operator types: 0 to 300 minutes for DisplayOff and 0
        // to 100 for brightness.
        Assert.Equal((0, 300), PowerDisplay.InputBounds(DisplayOff));
        Assert.Equal((0, 100), PowerDisplay.InputBounds(Brightness));
    }

    /// <summary>
    /// The translator is the identity, so the expected strings are the raw resource keys followed
    /// by any argument. A DisplayOff of 0 formats as Never, not as zero minutes, and an unlisted
    /// choice formats as UnknownChoice.
    /// </summary>
    [Theory]
    [InlineData("DisplayOff", null, "Power.Value.Unmanaged")]
    [InlineData("DisplayOff", 0, "Power.Value.Never")]
    [InlineData("DisplayOff", 150, "Power.Value.Minutes 2")]
    [InlineData("DisplayBrightness", 0, "Power.Value.Percent 0")]
    [InlineData("LidClose", 2, "Power.Choice.Hibernate")]
    [InlineData("LidClose", 9, "Power.Value.UnknownChoice")]
    public void Display_FormatsAValueInItsOwnUnit(string key, int? value, string expected) =>
        Assert.Equal(expected, PowerDisplay.Format(PowerCatalog.ByKey(key)!, value, k => k));
}

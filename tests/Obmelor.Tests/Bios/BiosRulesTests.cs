/*
 * Unit tests of the BIOS module's rules, run without a server. They cover baseline validation
 * against an in-memory catalog, model pattern matching and ranking, and baseline selection with
 * evaluation of each setting. They also cover the roll-up of one agent's compliance and the
 * parsing of the agent's report JSON. The catalog holds two models of one vendor whose bounds
 * differ for the same integer setting, so a pattern that reaches both models must satisfy both.
 */
using Obmelor.Module.Bios;

namespace Obmelor.Tests.Bios;

public class BiosRulesTests
{
    /// <summary>
    /// Builds one catalog entry of the fixed vendor. Only type, values, the read-only flag, the
    /// length bounds and the numeric bounds vary; the other positional arguments are the same for
    /// every entry.
    /// </summary>
    private static BiosCatalogEntry Entry(string model, string name, BiosSettingType type, string[]? values = null,
        bool readOnly = false, int? minLength = null, int? maxLength = null, long? lower = null, long? upper = null) =>
        new("HP", model, name, type, values ?? [], readOnly, false, null, minLength, maxLength, lower, upper,
            "1.0", DateTime.Now, DateTime.Now, null, null);

    /// <summary>
    /// Wake Delay allows 0 to 60 on one model and 0 to 30 on the other. Serial is read-only and
    /// Boot Order is an ordered list; baselines setting either are expected to be refused as not
    /// manageable.
    /// </summary>
    private static readonly BiosCatalogEntry[] Catalog =
    [
        Entry("EliteBook 840", "Secure Boot", BiosSettingType.Enumeration, ["Enable", "Disable"]),
        Entry("EliteBook 850", "Secure Boot", BiosSettingType.Enumeration, ["Enable", "Disable"]),
        Entry("EliteBook 840", "Asset Tag", BiosSettingType.String, minLength: 1, maxLength: 8),
        Entry("EliteBook 840", "Wake Delay", BiosSettingType.Integer, lower: 0, upper: 60),
        Entry("EliteBook 840", "Serial", BiosSettingType.String, readOnly: true),
        Entry("EliteBook 840", "Boot Order", BiosSettingType.OrderedList, ["HDD", "USB"]),
        Entry("EliteBook 850", "Wake Delay", BiosSettingType.Integer, lower: 0, upper: 30),
    ];

    /// <summary>
    /// The defaults describe a valid baseline: a prefix pattern that reaches both catalog models
    /// and one legal setting. Each Refusals row changes one or two of them.
    /// </summary>
    private static BiosBaselineRequest Request(string name = "Std", string vendor = "HP", string match = "EliteBook*",
        Dictionary<string, string>? settings = null, string? description = null) =>
        new(name, description, vendor, match, true, settings ?? new() { ["Secure Boot"] = "Enable" });

    /// <summary>
    /// Each row holds the request, the expected error constant, and the setting that constant
    /// names, or null when the problem is not about one setting or no problem is expected. Limits
    /// follow from the rows: names over 200 and descriptions over 500 characters are refused. A
    /// wildcard is allowed only at the end, and a pattern must reach a catalog model. Setting names
    /// and enumeration values are compared case-sensitively. A 12-character tag breaks maxLength 8.
    /// The last row passes because " 30 " is trimmed and fits both models' bounds.
    /// </summary>
    public static TheoryData<BiosBaselineRequest, string?, string?> Refusals => new()
    {
        { Request(name: "  "), BiosBaselineProblems.NameRequired, null },
        { Request(name: new string('n', 201)), BiosBaselineProblems.NameTooLong, null },
        { Request(description: new string('d', 501)), BiosBaselineProblems.DescriptionTooLong, null },
        { Request(vendor: ""), BiosBaselineProblems.VendorRequired, null },
        { Request(match: " "), BiosBaselineProblems.ModelMatchRequired, null },
        { Request(match: "Elite*Book"), BiosBaselineProblems.ModelMatchInvalid, null },
        { Request(settings: new()), BiosBaselineProblems.NoSettings, null },
        { Request(match: "ProBook*"), BiosBaselineProblems.NoCatalogModel, null },
        { Request(settings: new() { ["secure boot"] = "Enable" }), BiosBaselineProblems.UnknownAttribute, "secure boot" },
        { Request(match: "EliteBook 840", settings: new() { ["Serial"] = "X" }), BiosBaselineProblems.NotManageable, "Serial" },
        { Request(match: "EliteBook 840", settings: new() { ["Boot Order"] = "HDD" }), BiosBaselineProblems.NotManageable, "Boot Order" },
        { Request(match: "EliteBook 840", settings: new() { ["Asset Tag"] = "TOO-LONG-TAG" }), BiosBaselineProblems.IllegalValue, "Asset Tag" },
        // 45 is legal on the 840 but beyond the 850's bound: a pattern must suit every model it reaches.
        { Request(settings: new() { ["Wake Delay"] = "45" }), BiosBaselineProblems.IllegalValue, "Wake Delay" },
        { Request(settings: new() { ["Secure Boot"] = "enable" }), BiosBaselineProblems.IllegalValue, "Secure Boot" },
        { Request(settings: new() { ["Secure Boot"] = "Enable", ["Wake Delay"] = " 30 " }), null, null },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void BaselineRules_RefuseTheFirstBrokenRule(BiosBaselineRequest request, string? error, string? setting)
    {
        // An empty third set means no setting is withheld.
        var problem = BiosBaselineRules.Check(request, Catalog, new HashSet<string>());

        Assert.Equal(error, problem?.Error);
        Assert.Equal(setting, problem?.Setting);
    }

    [Fact]
    public void BaselineRules_WithheldSettingIsNotManageable()
    {
        // A setting named in the third argument is not manageable, even though the catalog allows
        // the requested value.
        var problem = BiosBaselineRules.Check(Request(), Catalog, new HashSet<string> { "Secure Boot" });

        Assert.Equal(new BiosBaselineProblem(BiosBaselineProblems.NotManageable, "Secure Boot"), problem);
        // SameName ignores surrounding spaces and case.
        Assert.True(BiosBaselineRules.SameName(" Tower", "tower "));
    }

    /// <summary>
    /// A pattern matches exactly, ignoring case and surrounding spaces, or as a prefix when it ends
    /// in *. An empty pattern and a blank model never match, and * alone matches any model.
    /// </summary>
    [Theory]
    [InlineData("Latitude 5440", "latitude 5440 ", true)]
    [InlineData("Latitude 54*", "Latitude 5440", true)]
    [InlineData("Latitude 54*", "Latitude 7440", false)]
    [InlineData("*", "Anything", true)]
    [InlineData("", "Latitude 5440", false)]
    [InlineData("Latitude*", "  ", false)]
    public void ModelMatch_IsExactOrTrailingPrefix(string match, string model, bool expected) =>
        Assert.Equal(expected, BiosModelMatch.Matches(match, model));

    [Fact]
    public void ModelMatch_ExactOutranksLongerPrefix()
    {
        // An exact pattern ranks above any prefix, even a longer one, and among prefixes the
        // longer one ranks higher.
        Assert.True(BiosModelMatch.Specificity("Latitude 5440") > BiosModelMatch.Specificity("Latitude 544*"));
        Assert.True(BiosModelMatch.Specificity("Latitude 54*") > BiosModelMatch.Specificity("Latitude 5*"));
    }

    /// <summary>
    /// Every baseline here holds the same three settings; only the name, pattern, enabled flag and
    /// vendor vary.
    /// </summary>
    private static BiosBaseline Baseline(string name, string match, bool enabled = true, string vendor = "HP") =>
        new(Guid.NewGuid(), name, null, vendor, match, enabled,
            new Dictionary<string, string> { ["Secure Boot"] = "Enable", ["Wake Delay"] = "5", ["Tag"] = "A" },
            DateTime.Now, "alice", DateTime.Now, "alice");

    [Fact]
    public void Evaluator_MatchesTheMostSpecificEnabledBaselineOfTheVendor()
    {
        var vendorWide = Baseline("All", "*");
        var exact = Baseline("Exact", "EliteBook 840");
        BiosBaseline[] baselines = [vendorWide, exact, Baseline("Off", "EliteBook 840", enabled: false),
            Baseline("Dell", "EliteBook 840", vendor: "Dell")];

        // The vendor compare ignores case and surrounding spaces. The disabled baseline and the
        // other vendor's baseline are skipped despite their exact pattern, and the exact pattern
        // wins over *.
        Assert.Same(exact, BiosEvaluator.Match(baselines, " hp ", "EliteBook 840"));
        // A model that only * reaches falls back to the vendor-wide baseline.
        Assert.Same(vendorWide, BiosEvaluator.Match(baselines, "HP", "ZBook"));
        // No baseline belongs to that vendor, so the result is null.
        Assert.Null(BiosEvaluator.Match(baselines, "Lenovo", "EliteBook 840"));
    }

    [Fact]
    public void Evaluator_ComparesNumbersAsNumbersAndRedactedAsNotApplicable()
    {
        // Text values compare case-sensitively, so enable drifts from Enable. " 005" and "5" both
        // read as the number 5, so that setting is compliant. A redacted value is not applicable.
        // The rows come back sorted by name, not in dictionary order.
        var rows = BiosEvaluator.Evaluate(Baseline("B", "*"), new Dictionary<string, BiosCurrentValue>
        {
            ["Secure Boot"] = new("enable", false),
            ["Wake Delay"] = new(" 005", false),
            ["Tag"] = new(null, true),
        });

        Assert.Equal(
            [("Secure Boot", BiosSettingState.Drifted), ("Tag", BiosSettingState.NotApplicable), ("Wake Delay", BiosSettingState.Compliant)],
            rows.Select(r => (r.Name, r.State)));
    }

    [Fact]
    public void Evaluator_RollsUpAnAgent()
    {
        var baseline = Baseline("B", "*");
        // Rows differ only in state, because Roll is expected to look at states alone.
        BiosSettingEvaluation Row(BiosSettingState state) => new("S", "v", "v", state);

        // The checks run in a fixed order. A false first argument gives NotSupported even with a
        // Supported report and a baseline. No report gives NotReported, a NotSupported report
        // gives NotSupported, and no baseline gives NoBaseline. An Error report gives Unknown even
        // with compliant rows. Any drifted row gives Drifted. Only not-applicable rows give
        // Unknown, and compliant rows mixed with not-applicable ones give Compliant.
        Assert.Equal(BiosComplianceState.NotSupported, BiosEvaluator.Roll(false, BiosReportStatus.Supported, baseline, []));
        Assert.Equal(BiosComplianceState.NotReported, BiosEvaluator.Roll(true, null, null, []));
        Assert.Equal(BiosComplianceState.NotSupported, BiosEvaluator.Roll(true, BiosReportStatus.NotSupported, null, []));
        Assert.Equal(BiosComplianceState.NoBaseline, BiosEvaluator.Roll(true, BiosReportStatus.Supported, null, []));
        Assert.Equal(BiosComplianceState.Unknown, BiosEvaluator.Roll(true, BiosReportStatus.Error, baseline, [Row(BiosSettingState.Compliant)]));
        Assert.Equal(BiosComplianceState.Drifted, BiosEvaluator.Roll(true, BiosReportStatus.Supported, baseline,
            [Row(BiosSettingState.Compliant), Row(BiosSettingState.Drifted)]));
        Assert.Equal(BiosComplianceState.Unknown, BiosEvaluator.Roll(true, BiosReportStatus.Supported, baseline, [Row(BiosSettingState.NotApplicable)]));
        Assert.Equal(BiosComplianceState.Compliant, BiosEvaluator.Roll(true, BiosReportStatus.Supported, baseline,
            [Row(BiosSettingState.Compliant), Row(BiosSettingState.NotApplicable)]));
    }

    /// <summary>
    /// Each input is unreadable in a different way: no text, JSON null, cut-off JSON, a status
    /// outside the enum, and a setting type outside the enum. All of them parse to null instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    [InlineData("{\"status\":")]
    [InlineData("{\"status\":\"Sleeping\"}")]
    [InlineData("{\"status\":\"Supported\",\"settings\":[{\"name\":\"X\",\"type\":\"Blob\"}]}")]
    public void Wire_ReadsAnUnreadableReportAsNone(string? json) => Assert.Null(BiosWire.Parse(json));

    [Fact]
    public void Wire_ReadsCamelCaseWithEnumNames()
    {
        // Property names are camelCase and enums are given by name, as the agent sends them.
        var report = BiosWire.Parse("""
            {"status":"Supported","vendor":"HP","model":"EliteBook 840","settings":[
              {"name":"Wake Delay","value":"5","type":"Integer","possibleValues":[],"lowerBound":0,"upperBound":60,"isRedacted":false}],
             "passwords":[{"name":"Setup","isSet":true}]}
            """);

        Assert.NotNull(report);
        Assert.Equal(BiosReportStatus.Supported, report.Status);
        var setting = Assert.Single(report.Settings);
        // The bound is read as a long, so the tuple compares against 60L.
        Assert.Equal((BiosSettingType.Integer, 60L), (setting.Type, setting.UpperBound));
        Assert.True(Assert.Single(report.Passwords).IsSet);
    }
}

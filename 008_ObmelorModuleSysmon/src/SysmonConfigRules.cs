/*
 * Validate reads a loaded document and collects every problem instead of stopping at the first,
 * tagging each with the line of the element at fault. It checks the root's schema version as a
 * decimal against an optional ceiling, then each comma list under HashAlgorithms, then each child
 * of EventFiltering: a RuleGroup is checked for its relation and its children are treated as
 * events, and anything else is treated as an event directly. Inside an event, Rule elements get
 * the same relation check and wrap conditions, and any other child is a condition. The result is
 * valid exactly when the error list is empty.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// Checks a parsed configuration against what the Sysmon driver accepts: a numeric schema
/// version, known hash algorithms and event types, include/exclude blocks, and/or relations and
/// known condition operators.
/// </summary>
public static class SysmonConfigRules
{
    /// <summary>
    /// Event names use the default ordinal, case-sensitive comparer, unlike the operator and hash
    /// sets below, so "processcreate" is reported as unknown.
    /// </summary>
    private static readonly HashSet<string> EventTypes =
    [
        "ProcessCreate", "FileCreateTime", "NetworkConnect", "ProcessTerminate", "DriverLoad", "ImageLoad",
        "CreateRemoteThread", "RawAccessRead", "ProcessAccess", "FileCreate", "RegistryEvent",
        "FileCreateStreamHash", "PipeEvent", "WmiEvent", "DnsQuery", "FileDelete", "ClipboardChange",
        "ProcessTampering", "FileDeleteDetected", "FileBlockExecutable", "FileBlockShredding",
        "FileExecutableDetected",
    ];

    private static readonly HashSet<string> Operators = new(StringComparer.OrdinalIgnoreCase)
    {
        "is", "is not", "is any", "contains", "contains any", "contains all", "excludes", "excludes any",
        "excludes all", "begin with", "not begin with", "end with", "not end with", "less than", "more than",
        "image",
    };

    private static readonly HashSet<string> HashAlgorithms = new(StringComparer.OrdinalIgnoreCase)
        { "md5", "sha1", "sha256", "imphash", "*" };

    /// <summary>
    /// A configuration whose schema is newer than <paramref name="maxSchemaVersion"/> is refused;
    /// null sets no ceiling.
    /// </summary>
    public static SysmonValidationResult Validate(SysmonConfigDocument document, string? maxSchemaVersion)
    {
        var errors = new List<SysmonValidationIssue>();
        var root = document.Root;

        // Only a decimal point is allowed, so " 4.9", "-1" or "4,9" fail; comparison is numeric,
        // so "4.90" against a ceiling of "4.83" is refused, while an unparseable ceiling sets
        // none.
        if (!TryParseSchema(document.SchemaVersion, out var schema))
            errors.Add(new("The schemaversion attribute is missing or is not a number.", Line(root)));
        else if (TryParseSchema(maxSchemaVersion, out var max) && schema > max)
            errors.Add(new($"Schema {document.SchemaVersion} is newer than the supported {maxSchemaVersion}.", Line(root)));

        // Empty entries are dropped after trimming, so "md5, sha256,," checks just two names, and
        // "*" passes.
        foreach (var hashes in root.Elements("HashAlgorithms"))
            foreach (var name in hashes.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                if (!HashAlgorithms.Contains(name))
                    errors.Add(new($"Unknown hash algorithm '{name}'.", Line(hashes)));

        foreach (var filtering in root.Elements("EventFiltering"))
            foreach (var child in filtering.Elements())
            {
                // Only one level of grouping is understood: a RuleGroup nested in a RuleGroup
                // reaches CheckEvent and is reported as an unknown event type.
                if (child.Name.LocalName != "RuleGroup")
                {
                    CheckEvent(child, errors);
                    continue;
                }
                CheckRelation(child, errors);
                foreach (var ev in child.Elements())
                    CheckEvent(ev, errors);
            }

        return new(errors.Count == 0, errors);
    }

    private static void CheckEvent(XElement ev, List<SysmonValidationIssue> errors)
    {
        if (!EventTypes.Contains(ev.Name.LocalName))
        {
            errors.Add(new($"Unknown event type <{ev.Name.LocalName}>.", Line(ev)));
            // Returning here skips the onmatch and field checks, so an unknown event yields one
            // error rather than one per child.
            return;
        }
        var onMatch = (string?)ev.Attribute("onmatch");
        // The match is exact and case-sensitive: a missing attribute or "Include" is reported.
        if (onMatch is not "include" and not "exclude")
            errors.Add(new($"<{ev.Name.LocalName}> needs onmatch=\"include\" or \"exclude\".", Line(ev)));

        foreach (var field in ev.Elements())
        {
            if (field.Name.LocalName != "Rule")
            {
                CheckCondition(field, errors);
                continue;
            }
            CheckRelation(field, errors);
            // Children of a Rule are all treated as conditions; nothing deeper is visited.
            foreach (var inner in field.Elements())
                CheckCondition(inner, errors);
        }
    }

    /// <summary>Sysmon writes the relation in lower case; either case is accepted here.</summary>
    private static void CheckRelation(XElement element, List<SysmonValidationIssue> errors)
    {
        var relation = (string?)element.Attribute("groupRelation");
        if (relation is not null
            && !relation.Equals("and", StringComparison.OrdinalIgnoreCase)
            && !relation.Equals("or", StringComparison.OrdinalIgnoreCase))
            errors.Add(new($"groupRelation '{relation}' must be \"and\" or \"or\".", Line(element)));
    }

    /// <summary>A condition without a condition attribute means "is".</summary>
    private static void CheckCondition(XElement field, List<SysmonValidationIssue> errors)
    {
        var op = (string?)field.Attribute("condition") ?? "is";
        if (!Operators.Contains(op))
            errors.Add(new($"<{field.Name.LocalName}> has an unknown condition '{op}'.", Line(field)));
    }

    private static bool TryParseSchema(string? value, out decimal schema) =>
        decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out schema);

    /// <summary>
    /// Documents from SysmonConfigDocument.Load keep line info, so null appears only for elements
    /// built some other way.
    /// </summary>
    private static int? Line(XElement element) =>
        element is IXmlLineInfo info && info.HasLineInfo() ? info.LineNumber : null;
}

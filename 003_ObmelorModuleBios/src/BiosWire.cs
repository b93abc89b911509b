using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obmelor.Module.Bios;

/// <summary>
/// A ``BiosSettingReport`` — one firmware setting as a device reports it.
/// </summary>
public sealed record BiosSettingReport(
    string Name,
    string Value,
    BiosSettingType Type,
    IReadOnlyList<string> PossibleValues,
    bool IsReadOnly,
    bool RequiresPhysicalPresence,
    bool IsRedacted,
    string Path,
    int? MinLength,
    int? MaxLength,
    long? LowerBound,
    long? UpperBound,
    string? DisplayName = null,
    string? DefaultValue = null);

/// <summary>A ``BiosPasswordReport`` — one entry per authentication type.</summary>
public sealed record BiosPasswordReport(
    string Name,
    bool IsSet);

/// <summary>
/// A ``BiosReport`` — the whole wire document, success or failure.
/// </summary>
public sealed record BiosReport(
    BiosReportStatus Status,
    string Vendor,
    string Manufacturer,
    string Model,
    string BiosVersion,
    IReadOnlyList<BiosSettingReport> Settings,
    IReadOnlyList<BiosPasswordReport> Passwords,
    string Reason);

/// <summary>Parsing the BIOS wire document.</summary>
public static class BiosWire
{
    /// <summary>One shared options instance; string enums in, camelCase keys.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Returns null for a null input and for malformed JSON, so callers treat both like an absent
    /// report. Any exception other than JsonException still propagates to the caller.
    /// </summary>
    public static BiosReport? Parse(string? json)
    {
        try
        {
            // A JSON literal "null" also deserializes to null rather than throwing.
            return json is null ? null : JsonSerializer.Deserialize<BiosReport>(json, Json);
        }
        catch (JsonException)
        {
            // A report we can't make sense of is just "no report".
            return null;
        }
    }
}

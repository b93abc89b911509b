using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obmelor.Module.Power;

/// <summary>What to read - the active scheme and each named setting's value on every
/// power source.</summary>
public sealed record PowerStatusRequest(IReadOnlyList<PowerSettingRef> Settings);

/// <summary>The identity the agent needs. Key is only for echoing results - the two
/// GUIDs identify the setting.</summary>
public sealed record PowerSettingRef(string Key, Guid SubGroup, Guid Setting);

/// <summary>
/// What to apply: one named setting taken to an explicit value on each power source
/// (null leaves that source alone). Identity is carried on the desire itself.
/// </summary>
public sealed record PowerSettingDesired(
    string Key,
    Guid SubGroup,
    Guid Setting,
    int? Ac,
    int? Dc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AcLabel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DcLabel = null);

/// <param name="PolicyName">The policy being applied, for the record. Optional.</param>
/// <param name="PolicyId">The policy the values belong to, if any.</param>
public sealed record PowerApplyRequest(
    IReadOnlyList<PowerSettingDesired> Settings,
    Guid? Scheme,
    string? PolicyName = null,
    long? PolicyId = null);

/// <summary>
/// The power wire payloads and the serializer options they travel with.
/// </summary>
public static class PowerWire
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Enums travel as names rather
    /// than numbers, so both sides must use these options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Asks for every catalog setting, so the agent reports the full set no matter which policy is
    /// in force.
    /// </summary>
    public static PowerStatusRequest StatusRequest() => new(
        PowerCatalog.All.Select(s => new PowerSettingRef(s.Key, s.SubGroupGuid, s.SettingGuid)).ToList());

    /// <param name="label">Resolves a choice's label key to display text, so the
    /// desired side carries display names rather than raw indices.</param>
    public static PowerApplyRequest ApplyRequest(
        IReadOnlyDictionary<string, PowerValue> values,
        Guid? scheme,
        string? policyName = null,
        long? policyId = null,
        Func<string, string>? label = null) =>
        new(values
            .Where(kv => PowerCatalog.ByKey(kv.Key) is not null)
            .Select(kv =>
            {
                // The null-forgiving operator holds because the Where above kept only keys the
                // catalog knows. Unknown keys are dropped from the request silently.
                var s = PowerCatalog.ByKey(kv.Key)!;
                // Ac and Dc pass through unchanged, so a null still leaves that power source
                // alone.
                return new PowerSettingDesired(kv.Key, s.SubGroupGuid, s.SettingGuid,
                    kv.Value.Ac, kv.Value.Dc,
                    ChoiceLabel(s, kv.Value.Ac, label), ChoiceLabel(s, kv.Value.Dc, label));
            })
            .ToList(),
            scheme, policyName, policyId);

    /// <summary>
    /// Returns null when no resolver is given, the value is null, or the value matches no declared
    /// choice. The label is then left out of the JSON, and free-range settings never carry one.
    /// </summary>
    private static string? ChoiceLabel(PowerSetting setting, int? value, Func<string, string>? label)
    {
        if (label is null || value is null)
        {
            return null;
        }
        var choice = setting.Choices?.FirstOrDefault(c => c.Value == value.Value);
        return choice is null ? null : label(choice.LabelKey);
    }
}

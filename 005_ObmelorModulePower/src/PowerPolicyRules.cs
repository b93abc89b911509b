namespace Obmelor.Module.Power;

/// <summary>A rule a request broke, with the setting key it concerns, if any.</summary>
public sealed record PowerInputProblem(PowerInputError Error, string? SettingKey = null);

/// <summary>
/// The rules a policy must satisfy before it is stored, shared by client and server. Only the server's
/// pass is trusted — a crafted request carries any value it likes.
/// </summary>
public static class PowerPolicyRules
{
    public const int MaxNameLength = 100;
    public const int MaxDescriptionLength = 500;
    public const int MaxTargetKeyLength = 200;
    public const int MaxReorderCount = 500;

    /// <summary>The first problem with a policy, or <c>null</c>.</summary>
    public static PowerInputProblem? Check(PowerPolicyRequest? r)
    {
        if (r is null || string.IsNullOrWhiteSpace(r.Name))
        {
            return new(PowerInputError.NameRequired);
        }

        // Lengths are measured after trimming, so padding around a name never counts against the
        // limit.
        if (r.Name.Trim().Length > MaxNameLength)
        {
            return new(PowerInputError.NameTooLong);
        }

        // A null description counts as length zero and passes.
        if ((r.Description?.Trim().Length ?? 0) > MaxDescriptionLength)
        {
            return new(PowerInputError.DescriptionTooLong);
        }

        // A null Values map means no settings and passes; checking stops at the first bad key.
        foreach (var (key, value) in r.Values ?? new Dictionary<string, PowerValue>())
        {
            var setting = PowerCatalog.ByKey(key);
            if (setting is null)
            {
                return new(PowerInputError.UnknownSettingKey, SettingKey: key);
            }

            // Ac and Dc are checked separately; either being null means unmanaged and never fails.
            if (OutOfRange(setting, value?.Ac) || OutOfRange(setting, value?.Dc))
            {
                return new(PowerInputError.ValueOutOfRange, SettingKey: key);
            }
        }

        return null;
    }

    /// <summary>An unmanaged value is always in range; a number must fit its setting's bounds.</summary>
    public static bool OutOfRange(PowerSetting setting, int? value) => value is { } v && !setting.Accepts(v);

    /// <summary>A value clamped to its setting's bounds. An unmanaged value stays unmanaged.</summary>
    public static int? Clamp(PowerSetting setting, int? value) => value switch
    {
        null => null,
        // A choice has named values, not a range; a value it does not accept becomes unmanaged.
        { } v when setting.Kind == PowerSettingKind.Choice => setting.Accepts(v) ? v : null,
        { } v => Math.Clamp(v, setting.Min, setting.Max)
    };

    /// <summary>The first problem with an assignment, or <c>null</c>.</summary>
    public static PowerInputProblem? Check(PowerAssignmentRequest r)
    {
        // Enum deserialization can still yield an undefined number, for example a cast value, so
        // it is rejected here.
        if (!Enum.IsDefined(r.TargetKind))
        {
            return new(PowerInputError.InvalidValue);
        }

        // A null key gives a null length, which passes, as does any key of at most 200 trimmed
        // characters.
        return r.TargetKey?.Trim().Length is null or <= MaxTargetKeyLength
            ? null
            : new(PowerInputError.TargetTooLong);
    }

    /// <summary>Case- and whitespace-insensitive.</summary>
    public static bool SameName(string a, string b)
        => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The problem as an English message.</summary>
    public static string Message(PowerInputProblem problem) => problem.Error switch
    {
        PowerInputError.NameRequired => "A policy name is required.",
        PowerInputError.NameTooLong => $"A policy name is at most {MaxNameLength} characters.",
        PowerInputError.DescriptionTooLong => $"A description is at most {MaxDescriptionLength} characters.",
        PowerInputError.UnknownSettingKey => $"'{problem.SettingKey}' is not a power setting.",
        PowerInputError.ValueOutOfRange => Range(problem.SettingKey!),
        PowerInputError.TargetTooLong => $"A targetKey is at most {MaxTargetKeyLength} characters.",
        PowerInputError.TooManyAssignments => $"assignmentIds lists at most {MaxReorderCount} ids.",

        _ => "An unknown enum value was sent (names only, one value each)."
    };

    /// <summary>The key is from the wire — quoted, since it may be crafted.</summary>
    private static string Range(string key)
    {
        // An unknown key falls back to a generic message rather than throwing.
        var setting = PowerCatalog.ByKey(key ?? "");
        // For example, bounds 1 and 120 with unit "min" read "between 1 and 120 min".
        return setting is null
            ? "A power setting value is out of range."
            : $"'{key}' takes a value between {PowerDisplay.InputBounds(setting).Min} and {PowerDisplay.InputBounds(setting).Max}"
              + $"{(setting.Unit is null ? "" : " " + setting.Unit)}, or null for unmanaged.";
    }
}

/// <summary>
/// Thrown when a policy is added under a name another one already has.
/// </summary>
public sealed class PowerDuplicatePolicyNameException(string name) : InvalidOperationException(
    $"A power policy named '{name}' already exists.");

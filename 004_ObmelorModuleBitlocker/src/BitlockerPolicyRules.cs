namespace Obmelor.Module.Bitlocker;

/// <summary>Input rules for policy and assignment bodies, and the messages their errors carry.</summary>
public static class BitlockerPolicyRules
{
    /// <summary>A group name, see <see cref="BitlockerInputError.NameTooLong"/>.</summary>
    public const int MaxNameLength = 100;

    /// <summary>A group description.</summary>
    public const int MaxDescriptionLength = 500;

    /// <summary>
    /// A group assignment's target key.
    /// </summary>
    public const int MaxTargetKeyLength = 200;

    /// <summary>One reorder call.</summary>
    public const int MaxReorderCount = 500;

    /// <summary>The name's and description's rules, then the enum values.</summary>
    public static BitlockerInputError? Check(BitlockerPolicyRequest? r)
    {
        if (r is null || string.IsNullOrWhiteSpace(r.Name))
            return BitlockerInputError.NameRequired;
        // Length is measured after trimming, so a 105-character name with 5 surrounding spaces
        // passes as 100. SameName trims the same way.
        if (r.Name.Trim().Length > MaxNameLength)
            return BitlockerInputError.NameTooLong;
        // A null description counts as length 0 and passes. Whitespace around it is not counted.
        if ((r.Description?.Trim().Length ?? 0) > MaxDescriptionLength)
            return BitlockerInputError.DescriptionTooLong;
        // Unlike the string checks, a defined enum value is required: an undefined number cast
        // into either enum fails here as InvalidValue. Enum.IsDefined also rejects combined flag
        // values.
        return Enum.IsDefined(r.EncryptionMethod) && Enum.IsDefined(r.OsProtector)
            ? null
            : BitlockerInputError.InvalidValue;
    }

    /// <summary>An assignment body's enum must be defined, and its target key has a length limit.</summary>
    public static BitlockerInputError? Check(BitlockerAssignmentRequest r)
    {
        if (!Enum.IsDefined(r.TargetKind))
            return BitlockerInputError.InvalidValue;
        // A null or blank target key passes this check, because its length counts as 0. Any other
        // rule about the key is not applied here.
        return (r.TargetKey?.Trim().Length ?? 0) > MaxTargetKeyLength ? BitlockerInputError.TargetTooLong : null;
    }
    /// <summary>Same comparison as uniqueness: trimmed, case-insensitive.</summary>
    public static bool SameName(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The text the validation errors carry.</summary>
    public static string Message(BitlockerInputError error) => error switch
    {
        BitlockerInputError.NameRequired => "A policy name is required.",
        BitlockerInputError.NameTooLong => $"A policy name is at most {MaxNameLength} characters.",
        BitlockerInputError.DescriptionTooLong => $"A description is at most {MaxDescriptionLength} characters.",
        BitlockerInputError.TargetTooLong => $"A targetKey is at most {MaxTargetKeyLength} characters.",
        BitlockerInputError.TooManyAssignments => $"assignmentIds lists at most {MaxReorderCount} ids.",
        _ => "An unknown enum value was sent (names only, one value each).",
    };
}

/// <summary>
/// Enum converter by string name, with no naming policy; integer values are refused.
/// </summary>
public sealed class BitlockerEnumName<TEnum> : System.Text.Json.Serialization.JsonStringEnumConverter<TEnum>
    where TEnum : struct, Enum
{
    /// <summary>
    /// With no naming policy, names must match the members exactly. With integer values refused, a
    /// number like 1 fails deserialization rather than reaching Check.
    /// </summary>
    public BitlockerEnumName() : base(namingPolicy: null, allowIntegerValues: false) { }
}

/// <summary>
/// Serialization both ends share: the status report's options.
/// </summary>
public static class BitlockerPolicyJson
{
    /// <summary>
    /// This returns the status report's shared instance, not a copy. A change made through it
    /// affects status-report serialization too.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Options => BitlockerStatusReport.Json;

    public static string Serialize<T>(T value) =>
        System.Text.Json.JsonSerializer.Serialize(value, BitlockerStatusReport.Json);
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obmelor.Module.Power;

/// <summary>
/// Enums are written as names, never as the underlying number; integer values are not accepted.
/// </summary>
public sealed class PowerEnumName<TEnum> : JsonStringEnumConverter<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// A null naming policy writes member names exactly as declared, so renaming an enum member
    /// changes the wire format.
    /// </summary>
    public PowerEnumName() : base(namingPolicy: null, allowIntegerValues: false) { }
}

namespace Obmelor.Module.Abstractions;

/// <summary>
/// Kinds of filter field value. The second name of each pair is another name for the same value.
/// </summary>
public enum ModuleFilterValueType
{
    Text,
    String = Text,
    Number,
    Numeric = Number,
    Boolean,
    Bool = Boolean,
    Enum,
    ValueList = Enum
}

namespace Obmelor.Module.Abstractions;

/// <summary>
/// One agent filter field.
/// </summary>
/// <param name="Name">Field name within the module.</param>
/// <param name="LabelKey">Localization key of the label.</param>
/// <param name="ValueType">Kind of value.</param>
/// <param name="Values">The allowed values, for a list field.</param>
public sealed record ModuleFilterField(
    string Name,
    string LabelKey,
    ModuleFilterValueType ValueType = ModuleFilterValueType.Text,
    IReadOnlyList<string>? Values = null);

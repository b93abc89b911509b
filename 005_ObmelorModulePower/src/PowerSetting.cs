namespace Obmelor.Module.Power;

/// <summary>
/// One Windows power setting the module can manage: where it lives in a power scheme, how it is
/// edited and which values it takes. <see cref="Min"/> and <see cref="Max"/> are in wire units -
/// seconds for a <see cref="PowerSettingKind.Minutes"/> setting.
/// </summary>
public sealed record PowerSetting(
    string Key,
    string SubGroupKey,
    Guid SubGroupGuid,
    Guid SettingGuid,
    PowerSettingKind Kind,
    int Min,
    int Max,
    IReadOnlyList<PowerChoice>? Choices = null,
    bool HiddenInWindows = false)
{
    /// <summary>The resource key of the setting's title; its help text sits under <c>Power.Help.</c>.</summary>
    public string TitleKey => "Power.Setting." + Key;

    /// <summary>The unit the range message names, in the unit the operator types; a choice has none.</summary>
    public string? Unit => Kind switch
    {
        PowerSettingKind.Minutes => "min",
        PowerSettingKind.Percent => "%",
        _ => null
    };

    /// <summary>A choice takes one of its listed values; any other kind a value within its bounds.</summary>
    public bool Accepts(int value) => Kind == PowerSettingKind.Choice
        ? Choices?.Any(c => c.Value == value) == true
        : value >= Min && value <= Max;
}

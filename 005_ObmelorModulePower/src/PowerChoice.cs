namespace Obmelor.Module.Power;

/// <summary>One labelled value of a <see cref="PowerSettingKind.Choice"/> setting, as Windows stores it.</summary>
public sealed record PowerChoice(int Value, string LabelKey);

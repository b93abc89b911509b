namespace Obmelor.Module.Bios;

/// <summary>
/// One BIOS setting to apply: its name and the value to write.
/// </summary>
public sealed record BiosApplySetting(string Name, string Value);

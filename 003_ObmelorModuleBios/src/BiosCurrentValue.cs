namespace Obmelor.Module.Bios;

/// <summary>One agent's stored value of one setting; a redacted value was withheld by the agent.</summary>
public sealed record BiosCurrentValue(string? Value, bool IsRedacted);

/// <summary>One value of a setting across a model's agents, and how many agents hold it.</summary>
public sealed record BiosFleetValue(string? Value, bool IsRedacted, int Agents);

namespace Obmelor.Module.Bios;

/// <summary>One baseline setting checked against what an agent reported.</summary>
public sealed record BiosSettingEvaluation(string Name, string? Current, string Desired, BiosSettingState State);

/// <summary>The baseline an agent is measured against, by id, name and model match.</summary>
public sealed record BiosBaselineRef(Guid Id, string Name, string ModelMatch);

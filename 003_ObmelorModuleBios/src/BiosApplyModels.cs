using System.Collections.Generic;

namespace Obmelor.Module.Bios;

/// <summary>
/// Request to push BIOS settings from the backend to a device.
/// </summary>
public sealed record BiosApplyRequest(
    IReadOnlyList<BiosApplySetting> Settings,
    string? Password = null,
    string? PasswordFile = null,
    string? BaselineName = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property including
    /// Password; a null Settings list shows a count of 0.
    /// </summary>
    public override string ToString()
        => $"BiosApplyRequest {{ Settings = {Settings?.Count ?? 0}, Baseline = {BaselineName} }}";
}

/// <summary>
/// Result for one BIOS setting after an apply run.
/// </summary>
public sealed record BiosSettingApplyResult(
    string Name,
    BiosApplyOutcome Outcome,
    string? ReturnCode = null,
    string? Message = null);

using System;
using System.Collections.Generic;

namespace Obmelor.Module.Power;

/// <summary>
/// Module-private power read: the active scheme, whether the machine has a battery, and the reported settings.
/// </summary>
public sealed record PowerStatus(
    Guid? ActiveScheme,
    bool HasBattery,
    IReadOnlyList<string> SupportedStates,
    IReadOnlyList<string> DivergentUserSchemes,
    IReadOnlyList<PowerSettingState> Settings,
    string Error);

/// <summary>Module-private apply result — what this apply wrote, per setting.</summary>
public sealed record PowerApplyResult(
    Guid? ActiveScheme,
    bool HasBattery,
    IReadOnlyList<PowerSettingApplyResult> Settings,
    string Error);

/// <summary>
/// One setting of an apply: the requested AC/DC values, the agent's read-back after the write
/// (<see cref="ActualAc"/>/<see cref="ActualDc"/>), the outcome and an optional error.
/// </summary>
public sealed record PowerSettingApplyResult(
    string Key,
    int? RequestedAc,
    int? RequestedDc,
    int? ActualAc,
    int? ActualDc,
    PowerApplyOutcome Outcome,
    string Error);

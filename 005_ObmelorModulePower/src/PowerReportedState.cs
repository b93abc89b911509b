namespace Obmelor.Module.Power;

/// <summary>An agent's last power report: its active scheme, battery and what each setting reads.</summary>
public sealed record PowerReportedState(
    Guid AgentId,
    Guid? ActiveScheme,
    string? ActiveSchemeName,
    bool HasBattery,
    DateTime ReportedAt,
    string? Error,
    IReadOnlyList<PowerReportedValue> Settings);

/// <summary>One setting as the agent last read or applied it; a null side has no value on the machine.</summary>
public sealed record PowerReportedValue(
    string SettingKey,
    int? ActualAc,
    int? ActualDc,
    PowerReportedOutcome Outcome,
    DateTime ReportedAt);

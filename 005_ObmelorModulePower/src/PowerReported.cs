namespace Obmelor.Module.Power;

/// <summary>
/// One setting row in the overlay's Reported column: the desired value, what the device actually reported and the
/// classified outcome. Null fields mean the agent hasn't reported that setting yet.
/// </summary>
public sealed record PowerReportedSettingView(
    string SettingKey,
    int? DesiredAc,      // null when the policy has no opinion on this setting
    int? DesiredDc,
    int? ActualAc,       // null = not reported
    int? ActualDc,
    PowerReportedOutcome? Outcome,   // null when not reported
    PowerDriftState State,
    DateTime? ReportedAt);

/// <summary>The composed state the overlay renders.</summary>
public sealed record PowerReportedStateView(
    Guid AgentId,
    Guid? ActiveScheme,
    string? ActiveSchemeName,
    bool HasBattery,
    DateTime? ReportedAt,
    string? Error,
    string? PolicyName,
    long? PolicyId,
    IReadOnlyList<PowerReportedSettingView> Settings);

/// <summary>Composes a stored device report with the resolved policy into the overlay view. Pure.</summary>
public static class PowerReportedView
{
    /// <summary>
    /// A null report yields a view with no settings unless the policy sets values, and null scheme,
    /// time and error.
    /// </summary>
    public static PowerReportedStateView Build(Guid agentId, PowerReportedState? reported, PowerEffectivePolicy effective)
    {
        // With no resolved policy nothing is desired, and every row comes from reported values
        // alone.
        IReadOnlyDictionary<string, PowerValue> desired = effective.Policy?.Values ?? new Dictionary<string, PowerValue>();
        // Drift is judged against the last policy edit, falling back to creation time for a policy
        // that was never modified.
        var changedAt = effective.Policy?.ModifiedAt ?? effective.Policy?.CreatedAt;
        // With no report yet, the device is treated as having a battery, so DC values stay in play
        // for drift.
        bool hasBattery = reported?.HasBattery ?? true;

        // ToDictionary throws on a repeated SettingKey, so the stored report must hold each
        // setting key at most once.
        var byKey = (reported?.Settings ?? Array.Empty<PowerReportedValue>())
            .ToDictionary(v => v.SettingKey, StringComparer.Ordinal);

        // Rows follow catalog order and only include catalog settings the policy sets or the
        // device reported; keys missing from the catalog are never shown.
        var settings = PowerCatalog.All
            .Where(s => desired.ContainsKey(s.Key) || byKey.ContainsKey(s.Key))
            .Select(s =>
            {
                desired.TryGetValue(s.Key, out var want);          // null when the policy has no opinion
                byKey.TryGetValue(s.Key, out var actual);
                var outcome = actual?.Outcome;

                // Drift is classified per setting from desired, actual, battery presence and
                // policy change time together.
                var state = PowerDrift.Evaluate(want, actual, hasBattery, changedAt);

                return new PowerReportedSettingView(
                    SettingKey: s.Key,
                    DesiredAc: want?.Ac,
                    DesiredDc: want?.Dc,
                    ActualAc: actual?.ActualAc,
                    ActualDc: actual?.ActualDc,
                    Outcome: outcome,
                    State: state,
                    ReportedAt: actual?.ReportedAt);
            })
            .ToList();

        return new PowerReportedStateView(
            agentId,
            reported?.ActiveScheme,
            reported?.ActiveSchemeName,
            hasBattery,
            reported?.ReportedAt,
            reported?.Error,
            effective.Policy?.Name,
            effective.Policy?.Id,
            settings);
    }
}

/// <summary>A setting's current applied value, its availability and the values it offers.</summary>
public sealed record PowerSettingState(
    string Key,
    int? Ac,
    int? Dc,
    PowerSettingAvailability Availability,
    IReadOnlyList<int> OfferedValues);

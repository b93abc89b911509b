using System.Collections.Generic;

namespace Obmelor.Module.Power;

/// <summary>
/// Create or replace request for a Power policy.
/// </summary>
public sealed record PowerPolicyRequest(
    string Name,
    string? Description,
    bool Enabled,
    IReadOnlyDictionary<string, PowerValue>? Values = null);

/// <summary>
/// One assignment row linking a policy to a target with a priority.
/// </summary>
public sealed record PowerAssignment(
    long Id,
    long PolicyId,
    PowerTargetKind TargetKind,
    string TargetKey,
    int Priority);

/// <summary>
/// Unlike PowerAssignment, the request carries no Id or Priority; both are left for the server to
/// supply.
/// </summary>
public sealed record PowerAssignmentRequest(
    long PolicyId,
    PowerTargetKind TargetKind,
    string TargetKey);

/// <summary>
/// Whole-request reorder: the full ordered list of assignment ids.
/// </summary>
public sealed record PowerReorderRequest(IReadOnlyList<long> AssignmentIds);

/// <summary>
/// Server-owned global settings. <see cref="EnforcementEnabled"/> gates enforcement;
/// <see cref="AutoConvergeEnabled"/> drives periodic fleet convergence and defaults to OFF.
/// </summary>
public sealed record PowerSettings(
    bool EnforcementEnabled,
    bool AutoConvergeEnabled = false);

/// <summary>
/// Partial update of the global settings; a null field leaves that flag unchanged. Defaults
/// keep the original single-arg form (EnforcementEnabled-only patch) valid.
/// </summary>
public sealed record PowerSettingsRequest(bool? EnforcementEnabled, bool? AutoConvergeEnabled = null);

/// <summary>
/// The assignment a snapshot matched.
/// </summary>
public sealed record PowerMatchedAssignment(
    long Id,
    PowerTargetKind TargetKind,
    string TargetKey,
    int Priority);

/// <summary>
/// What a client is sent to apply. <see cref="Policy"/> is null when no policy applies;
/// <see cref="Unmanaged"/> carries neither a policy nor a matched assignment.
/// </summary>
public sealed record PowerEffectivePolicy(
    PowerPolicy? Policy,
    PowerMatchedAssignment? MatchedAssignment)
{
    /// <summary>
    /// One shared instance serves every unmanaged result; records compare by value, so any
    /// new(null, null) also equals it.
    /// </summary>
    public static PowerEffectivePolicy Unmanaged { get; } = new(null, null);

    /// <summary>
    /// True when a policy is present.
    /// </summary>
    public bool IsManaged => Policy is not null;
}

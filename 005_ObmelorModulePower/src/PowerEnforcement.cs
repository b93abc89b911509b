using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Power;

/// <summary>
/// When the next apply is sent to an agent. The one rule that decides
/// convergence: do NOT special-case "the settings are in the policy" - report,
/// compare, send only the difference. An agent already in sync is NEVER sent an
/// apply: no update for fun, nothing restamped.
/// <para>
/// Single instance (<c>IPowerEnforcement</c>): the timer,
/// <see cref="PowerModule.OnAgentConnectedAsync"/> and the manual convergence
/// call <see cref="PowerAgentLocks"/> from here instead of doing their own
/// read-modify-write - otherwise a job report read before our MarkApplying
/// lands after it and wipes the in-flight state.
/// </para>
/// </summary>
public sealed class PowerEnforcement : IPowerEnforcement
{
    /// <summary>
    /// Who an apply is from, as far as the machine is concerned. The agent never
    /// sees it - <see cref="RequestedBy"/> is observable state, not a command
    /// field - but it is what "Reapply" later distinguishes a manual apply from
    /// a convergence one by.
    /// </summary>
    public const string RequestedBy = "power.autoconverge";

    /// <summary>
    /// How long an apply can be in flight. The agent answers a target it has
    /// already applied itself from its own state file without ever reporting (a
    /// reconnect, or its health request after an update), so this is what stops
    /// the next sweep from re-sending what is already on its way - that was an
    /// apply every five minutes to an already-converged machine, until it came
    /// back and reported. After the window the apply is presumed lost and is
    /// retried.
    /// </summary>
    public static readonly TimeSpan InFlightWindow = TimeSpan.FromMinutes(10);

    private readonly IPowerSender _sender;
    private readonly IPowerSettingsStore _settings;
    private readonly IPowerPolicyResolver _resolver;
    private readonly IPowerReportedStateStore _reported;
    private readonly IPowerSyncStateStore _sync;
    private readonly Obmelor.Module.Abstractions.IModuleHost _host;
    private readonly PowerAgentLocks _locks;
    private readonly ILogger<PowerEnforcement> _logger;

    public PowerEnforcement(
        IPowerSender sender,
        IPowerSettingsStore settings,
        IPowerPolicyResolver resolver,
        IPowerReportedStateStore reported,
        IPowerSyncStateStore sync,
        Obmelor.Module.Abstractions.IModuleHost host,
        PowerAgentLocks locks,
        ILogger<PowerEnforcement> logger)
    {
        _sender = sender;
        _settings = settings;
        _resolver = resolver;
        _reported = reported;
        _sync = sync;
        _host = host;
        _locks = locks;
        _logger = logger;
    }

    /// <summary>
    /// Sweep-path entry: an apply this machine already sent, for the same policy hash and answered
    /// without converging, is recorded as Drift and not sent again.
    /// </summary>
    public Task<PowerSendOutcome> EvaluateAndApplyAsync(Guid agentId, CancellationToken ct)
        => EvaluateAsync(agentId, retry: false, ct);

    /// <summary>
    /// Retry path: the same checks, except that an answered but still-drifting apply for the same
    /// hash is sent again.
    /// </summary>
    public Task<PowerSendOutcome> ReevaluateAsync(Guid agentId, CancellationToken ct)
        => EvaluateAsync(agentId, retry: true, ct);

    public Task<int> EvaluateFleetAsync(CancellationToken ct) => FleetAsync(retry: false, ct);

    /// <summary>
    /// Carries the one switch that lets an apply we already sent be sent again.
    /// </summary>
    public Task<int> ReevaluateFleetAsync(CancellationToken ct) => FleetAsync(retry: true, ct);

    private async Task<int> FleetAsync(bool retry, CancellationToken ct)
    {
        // A blocked module sends neither applies nor status requests, so the sweep reports zero.
        if (_host.IsModuleBlocked("power"))
            return 0;

        // DISTINCT: an agent connected to two instances shows up twice.
        var ids = _host.GetConnectedAgentIds().Distinct().ToList();
        if (ids.Count == 0)
            return 0;

        var sent = 0;
        // With auto-converge off, no applies go out, but the status requests below are still sent
        // so reported state stays fresh.
        if ((await _settings.GetAsync(ct)).AutoConvergeEnabled)
        {
            // Read state once per sweep for the whole fleet instead of
            // per-agent round trips. Sequential awaits on purpose.
            var reported = await _reported.GetManyAsync(ids, ct);
            var sync = await _sync.GetManyAsync(ids, ct);

            foreach (var id in ids)
            {
                try
                {
                    // The prefetched rows are passed in so EvaluateAsync skips its own reads; a
                    // missing row becomes null and is treated as never reported or never synced.
                    if (await EvaluateAsync(id, retry, ct, reported.GetValueOrDefault(id), sync.GetValueOrDefault(id)) is PowerSendOutcome.Sent)
                        sent++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One agent's failure must not stop the sweep.
                    _logger.LogWarning("Power: evaluation of one agent failed ({Error})", ex.GetType().Name);
                }
            }
        }

        // A status request rewrites nothing - it only reports - so unlike an
        // apply there is no desired-state guard to mirror here.
        var asked = 0;
        // Every connected agent is asked, whether or not it was just sent an apply, and failures
        // here are not caught per agent.
        foreach (var id in ids)
            if (await _sender.SendStatusAsync(id, ct) is PowerSendOutcome.Sent)
                asked++;

        _logger.LogInformation(
            "Power: converged {Sent} connected agents and asked {Asked} of them for their power state",
            sent, asked);

        // Only applies are counted in the return value; status requests are only logged.
        return sent;
    }

    private async Task<PowerSendOutcome> EvaluateAsync(
        Guid agentId,
        bool retry,
        CancellationToken ct,
        PowerReportedState? knownReported = null,
        PowerSyncState? knownSync = null)
    {
        if (_host.IsModuleBlocked("power"))
            return PowerSendOutcome.NotLicensed;

        var settings = await _settings.GetAsync(ct);
        if (!settings.AutoConvergeEnabled) return PowerSendOutcome.AutoConvergeOff;
        if (!settings.EnforcementEnabled) return PowerSendOutcome.EnforcementOff;

        // Everything from the sync read to the final upsert happens under the per-agent lock, so
        // two evaluations of one agent cannot interleave their read and write.
        using var _ = await _locks.AcquireAsync(agentId, ct);

        var effective = await _resolver.ResolveAsync(agentId, ct);
        // A sync row prefetched by the sweep was read before the lock, so it can be older than
        // what another caller wrote in between.
        var state = knownSync ?? await _sync.GetAsync(agentId, ct);

        if (effective.Policy is not { } policy)
        {
            // Keeps the previous hash, times and correlation id, so a machine that is later
            // managed again can still be matched against its last apply.
            await RecordAsync(agentId, state, PowerSyncStatus.Unmanaged, null, ct);
            return PowerSendOutcome.NotManaged;
        }

        // A policy whose values produce no settings is treated like no policy at all: nothing is
        // sent and the machine is marked Unmanaged.
        var settings2 = PowerWire.ApplyRequest(policy.Values, null, policy.Name, policy.Id, null);
        if (settings2.Settings is not { Count: > 0 } desiredSettings)
        {
            await RecordAsync(agentId, state, PowerSyncStatus.Unmanaged, null, ct);
            return PowerSendOutcome.NothingManaged;
        }

        // The hash covers the whole desired request, so any change to the policy's values, name or
        // id gives a new hash and ends the in-flight guard for the old one.
        var hash = PowerDesired.Hash(settings2);
        var reported = knownReported ?? await _reported.GetAsync(agentId, ct);
        // Local time: LastAppliedAt is written from this value and later compared with reported
        // timestamps, so both must use the same clock.
        var now = DateTime.Now;

        if (reported is not null)
        {
            // Report before comparing: "already in sync" without data is the
            // whole way these modules go wrong.
            var view = PowerReportedView.Build(agentId, reported, effective);
            if (IsConverged(view))
            {
                // Converged: the stored hash becomes the current one and LastAppliedAt is kept,
                // with nothing sent.
                await _sync.UpsertAsync(new PowerSyncState(
                    agentId, hash, state?.LastAppliedAt, reported.ReportedAt,
                    PowerSyncStatus.InSync, null, state?.CorrelationId), ct);
                return PowerSendOutcome.AlreadyInSync;
            }
        }

        // Has the agent answered this apply? A report at or after our apply is
        // the answer.
        var answered = reported is not null
            && state?.LastAppliedAt is { } last && reported.ReportedAt >= last;

        // Once an apply for this exact policy has been sent and nothing has come
        // back yet, a sweep must not ask again within the in-flight window.
        if (state?.DesiredHash == hash)
        {
            // Example: applied at 10:00 with no report since; a sweep at 10:05 returns
            // ApplyInFlight, and one at 10:11 is past the 10-minute window and sends again.
            if (state.LastAppliedAt is { } appliedAt && appliedAt > now - InFlightWindow && !answered)
                return PowerSendOutcome.ApplyInFlight;

            // The agent answered this apply and is still not converged. Surfaced
            // as Drift with the reported state and not re-sent by a sweep; only
            // a retry sends it again.
            if (!retry && answered)
            {
                // answered implies reported is non-null here, so the null-forgiving operator
                // cannot throw.
                await _sync.UpsertAsync(new PowerSyncState(
                    agentId, hash, state.LastAppliedAt, reported!.ReportedAt,
                    PowerSyncStatus.Drift, null, state.CorrelationId), ct);
                return PowerSendOutcome.Unchanged;
            }
        }

        // Send before writing Applying: a failed send leaves the sync row untouched, so the next
        // sweep tries again at once instead of waiting out the window.
        var outcome = await _sender.SendApplyAsync(agentId, RequestedBy, ct);
        if (outcome != PowerSendOutcome.Sent)
            return outcome;

        await _sync.UpsertAsync(new PowerSyncState(
            agentId, hash, now, reported?.ReportedAt, PowerSyncStatus.Applying, null, null), ct);
        return PowerSendOutcome.Sent;
    }

    /// <summary>
    /// "Nothing left to do": every setting is in sync, cannot apply here at all
    /// (not capable) or out of Obmelor's hands by policy. Capable-but-Unmanaged
    /// does count too: a setting with no value anywhere has nothing to try, and
    /// treating it as converged is what lets a resolved policy stop trying.
    /// </summary>
    private static bool IsConverged(PowerReportedStateView view)
        => view.Settings.All(s => s.State is
            PowerDriftState.InSync or
            PowerDriftState.Unmanaged or
            PowerDriftState.NotCapable or
            PowerDriftState.PolicyManaged);

    /// <summary>
    /// Changes only the status and detail; every other field is carried over from the previous row,
    /// or null when there is none.
    /// </summary>
    private Task RecordAsync(Guid agentId, PowerSyncState? previous, PowerSyncStatus status, string? detail, CancellationToken ct)
        => _sync.UpsertAsync(new PowerSyncState(
            agentId,
            previous?.DesiredHash,
            previous?.LastAppliedAt,
            previous?.LastResultAt,
            status,
            detail,
            previous?.CorrelationId), ct);
}

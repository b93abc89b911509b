using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>
/// The service name conflict; the endpoint's catch turns it into the policy-name message (17).
/// </summary>
public sealed class RestartDuplicatePolicyNameException(string name)
  : InvalidOperationException($"A restart policy named '{name}' already exists.");

/// <summary>
/// The restart policy engine: validation, targets, audit (FileVault design 0.2). Every
/// mutation writes an audit row through the isolated logger; a failed write is logged and does
/// not roll the mutation back, just as kiosk settings (decision 23d).
/// </summary>
public sealed class RestartPolicyService(
  IRestartPolicyStore store, IRestartSettingsStore settings,
  IModuleHost host, IAuditProvider audit, ILogger<RestartPolicyService> logger,
  IEventPublisher events = null, IModuleCron cron = null) : IRestartPolicyService
{
  /// <summary>
  /// Tells the computers their assignments changed, not that the restart module did something:
  /// the editor's own mutations and the settings switches both publish. An assignment change
  /// scoped to one agent names it, so that agent's live connection at once applies instead of
  /// waiting for its next daily sync; collection and 'all' changes stay whole-fleet.
  /// A missing publisher is skipped: the event is an optimization over the sync timer.
  /// </summary>
  private ValueTask ChangedAsync(Guid? agentId = null) =>
    events?.PublishAsync(new RestartTargetingChangedEvent(DateTime.Now, agentId)) ?? ValueTask.CompletedTask;

  /// <summary>The agent an assignment change targets directly, or null for collection/all.</summary>
  private static Guid? TargetedAgent(RestartAssignment a) =>
    a.TargetKind == RestartTargetKind.Agent && Guid.TryParse(a.TargetKey, out Guid id) ? id : null;

  /// <inheritdoc />
  public async Task<RestartSettings> SaveSettingsAsync(
    RestartSettingsRequest request, string user, CancellationToken ct)
  {
    // Lease is range-checked before anything is written, so a bad lease leaves the enforcement
    // switch unchanged too.
    if (request.LeaseDays is { } leaseProposed
         and (< RestartPolicyRules.MinLeaseDays or > RestartPolicyRules.MaxLeaseDays))
      throw new ArgumentException(
        RestartPolicyRules.Message(new(RestartInputError.LeaseOutOfRange)), nameof(request));

    RestartSettings current = await settings.GetAsync(ct);
    // Only a real change is written and audited; resending the current value is a no-op.
    if (request.EnforcementEnabled is { } wanted && wanted != current.EnforcementEnabled)
    {
      await settings.SetEnforcementEnabledAsync(wanted, ct);
      logger.LogWarning(
        "Restart enforcement turned {State} by {User}", wanted ? "ON" : "OFF", RestartAudit.OneLine(user, 200));
      await AuditAsync(RestartAudit.SettingToggled(
        nameof(RestartSettings.EnforcementEnabled),
        current.EnforcementEnabled.ToString(), wanted.ToString(), user,
        wanted
          ? "Restart enforcement turned ON - agents may now restart under their policy."
          : "Restart enforcement turned OFF - agents report pending restarts and nothing is restarted."), ct);
    }
    // A lease equal to the stored value writes no audit row and publishes nothing.
    if (request.LeaseDays is { } lease && lease != current.LeaseDays)
    {
      await settings.SetLeaseDaysAsync(lease, ct);
      await AuditAsync(RestartAudit.SettingToggled(
        nameof(RestartSettings.LeaseDays), current.LeaseDays.ToString(), lease.ToString(), user,
        $"Restart policy lease set to {lease} days."), ct);
    }
    // One publish covers either or both changes, and none when neither setting changed.
    if ((request.EnforcementEnabled is { } w && w != current.EnforcementEnabled)
        || (request.LeaseDays is { } l && l != current.LeaseDays))
      await ChangedAsync();
    // Re-reads the store so the caller sees the saved state rather than the request.
    return await settings.GetAsync(ct);
  }

  /// <summary>
  /// Throws when the policy's scheduled time is malformed or fires too often: a backup file
  /// imports around the editor, so the service validates here the way it does rules so the
  /// endpoint's catch reports the message.
  /// </summary>
  private void ThrowIfBadSchedule(RestartPolicyRequest request)
  {
    // A null request passes a null cron, which counts as no schedule; the rest of the request is
    // not checked here.
    RestartInputProblem bad = RestartPolicyRules.CheckSchedule(request?.ScheduleCron, cron,
      DateTime.Now);
    if (bad is not null)
      throw new ArgumentException(RestartPolicyRules.Message(bad), nameof(request));
  }

  /// <inheritdoc />
  public async Task<RestartPolicyRecord> CreatePolicyAsync(
    RestartPolicyRequest request, string user, CancellationToken ct)
  {
    // The schedule is checked before the store is touched, so a bad schedule creates nothing and
    // writes no audit row.
    ThrowIfBadSchedule(request);
    // Unlike update and delete, creation does not publish a targeting change.
    RestartPolicyRecord created = await store.CreatePolicyAsync(request, user, DateTime.Now, ct);
    await AuditAsync(RestartAudit.Policy("Create", created, user, null), ct);
    return created;
  }

  /// <inheritdoc />
  public async Task<RestartPolicyRecord> UpdatePolicyAsync(
    long id, RestartPolicyRequest request, string user, CancellationToken ct)
  {
    ThrowIfBadSchedule(request);
    // The prior record is read before the update so the audit row can hold both old and new
    // values.
    RestartPolicyRecord before = await store.GetPolicyAsync(id, ct);
    if (before is null)
      return null;
    RestartPolicyRecord updated = await store.UpdatePolicyAsync(id, request, user, DateTime.Now, ct);
    if (updated is not null)
    {
      await AuditAsync(RestartAudit.Policy("Update", updated, user, before), ct);
      await ChangedAsync();
    }
    return updated;
  }

  /// <inheritdoc />
  public async Task<bool> DeletePolicyAsync(long id, string user, CancellationToken ct)
  {
    RestartPolicyRecord policy = await store.GetPolicyAsync(id, ct);
    if (policy is null)
      return false;
    // Assignments of the policy are read before the delete so the audit row lists what the delete
    // removed with it.
    IReadOnlyList<RestartAssignment> all = await store.GetAssignmentsAsync(ct);
    List<RestartAssignment> cascaded = [.. all.Where(a => a.PolicyId == id)];
    // A failed store delete returns false with no audit row and no event.
    if (!await store.DeletePolicyAsync(id, ct))
      return false;
    await AuditAsync(RestartAudit.Policy("Delete", policy, user, null, cascaded), ct);
    await ChangedAsync();
    return true;
  }

  /// <inheritdoc />
  public async Task<RestartAssignment> CreateAssignmentAsync(
    RestartAssignmentRequest request, string user, CancellationToken ct)
  {
    // A blank target key fails first with the general message, before the field rules run.
    if (request is null || string.IsNullOrWhiteSpace(request.TargetKey))
      throw new ArgumentException("A policyId, targetKind and targetKey are required.", nameof(request));

    RestartInputProblem badRequest = RestartPolicyRules.Check(request);
    if (badRequest is not null)
      throw new ArgumentException(RestartPolicyRules.Message(badRequest), nameof(request));

    // Normalise the target key: lower-case guid for an Agent target; for a collection, keep
    // the name as typed but require that it exists (collections never dangle, decision 11).
    string key = request.TargetKey.Trim();
    if (request.TargetKind == RestartTargetKind.Agent)
    {
      if (!Guid.TryParse(key, out Guid id))
        throw new ArgumentException("An Agent target key must be the agent id.", nameof(request));
      // Guid.ToString gives the lower-case hyphenated form, so the same agent typed differently
      // stores one key.
      key = id.ToString();
    }
    else
    {
      // A collection that the host returns no member list for counts as missing and is refused.
      if (request.TargetKind == RestartTargetKind.Collection
          && await host.GetAgentGroupMembersAsync(ModuleAgentGroupKind.Collection, key, ct) is null)
        throw new ArgumentException("No such collection.", nameof(request));
      // 'all' takes the literal key; the host's name is the display text.
    }

    RestartPolicyRecord policy = await store.GetPolicyAsync(request.PolicyId, ct);
    if (policy is null)
      throw new ArgumentException("No such restart policy.", nameof(request));

    // The normalised key replaces the typed one; the rest of the request is stored as sent.
    RestartAssignment assignment = await store.CreateAssignmentAsync(request with { TargetKey = key }, ct);
    await AuditAsync(RestartAudit.Assignment("Create", assignment, policy.Name, user), ct);
    // An agent assignment names that agent in the event; other kinds publish fleet-wide.
    await ChangedAsync(TargetedAgent(assignment));
    return assignment;
  }

  /// <inheritdoc />
  public async Task<bool> DeleteAssignmentAsync(long id, string user, CancellationToken ct)
  {
    IReadOnlyList<RestartAssignment> all = await store.GetAssignmentsAsync(ct);
    RestartAssignment assignment = all.FirstOrDefault(a => a.Id == id);
    // The assignment is read first so the audit row can describe what was removed.
    if (assignment is null || !await store.DeleteAssignmentAsync(id, ct))
      return false;
    RestartPolicyRecord policy = await store.GetPolicyAsync(assignment.PolicyId, ct);
    // The policy may be gone, so its name can be null in the audit row.
    await AuditAsync(RestartAudit.Assignment("Delete", assignment, policy?.Name, user), ct);
    await ChangedAsync(TargetedAgent(assignment));
    return true;
  }

  /// <inheritdoc />
  public async Task<bool> ReorderAsync(
    IReadOnlyList<long> assignmentIds, string user, CancellationToken ct)
  {
    // Over-long lists are refused before the store is called; store refusal also returns false
    // without auditing.
    if (assignmentIds.Count > RestartPolicyRules.MaxReorderCount || !await store.ReorderAsync(assignmentIds, ct))
      return false;
    await AuditAsync(RestartAudit.Reordered(assignmentIds, user), ct);
    await ChangedAsync();
    return true;
  }

  /// <summary>Salvage policy: a failed row is logged, not rethrown (decision 23c).</summary>
  private async Task AuditAsync(AuditEvent row, CancellationToken ct)
  {
    try
    {
      await audit.LogAsync(row, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      logger.LogError(ex, "Restart: the {EventType} audit row could not be written", row.EventType);
    }
  }
}

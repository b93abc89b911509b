/*
 * Serves the HTTP endpoints under api/power for the module's two settings switches, power
 * policies, their assignments to agents or collections, and each agent's effective and reported
 * power. Reads return what the store or resolver gives back, wrapped in ApiResponse. Writes
 * validate the body, write through the policy or settings store, and then record an audit row
 * through AuditAsync, which logs audit failures instead of rethrowing them. Validation failures
 * answer 400, unknown ids 404 and duplicate policy names 409. Deletes read the affected rows first
 * so the audit row can still name them once they are gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Power
{
    /// <summary>The API the Obmelor Power page drives (APWR-6).
    /// Reads are <c>power.view</c>-gated, every write is <c>power.manage</c>-gated, and
    /// every endpoint refuses a signed-out caller.
    ///
    /// The effective-policy and reported-state reads are deliberately two endpoints over the
    /// same model (§4.4): the effective policy is what Obmelor intends, the reported state is
    /// what the agent last said it applied.</summary>
    [ApiController]
    [Route("api/power")]
    [Authorize]
    public sealed class PowerController : ControllerBase
    {
        /// <summary>
        /// These names are given to the Authorize attributes below, so each must match an
        /// authorization policy registered under exactly this string.
        /// </summary>
        private const string ViewPolicy = "perm:power.view";
        private const string ManagePolicy = "perm:power.manage";

        /// <summary>
        /// _store holds policies and assignments, _settings holds the enforcement and auto-converge
        /// switches, _resolver computes an agent's effective policy and _reported returns what the
        /// agent last reported.
        /// </summary>
        private readonly IPowerPolicyStore _store;
        private readonly IPowerSettingsStore _settings;
        private readonly IPowerPolicyResolver _resolver;
        private readonly IPowerReportedStateStore _reported;
        private readonly IModuleHost _host;
        private readonly IAuditProvider _audit;
        private readonly ILogger<PowerController> _logger;

        public PowerController(
            IPowerPolicyStore store,
            IPowerSettingsStore settings,
            IPowerPolicyResolver resolver,
            IPowerReportedStateStore reported,
            IModuleHost host,
            IAuditProvider audit,
            ILogger<PowerController> logger)
        {
            _store = store;
            _settings = settings;
            _resolver = resolver;
            _reported = reported;
            _host = host;
            _audit = audit;
            _logger = logger;
        }

        /// <summary>
        /// The signed-in user's name for audit and log entries, or "unknown" when the principal has
        /// no name; the policy and assignment actions repeat the same expression inline.
        /// </summary>
        private string Caller => User?.Identity?.Name ?? "unknown";

        // ── Module settings ───────────────────────────────────────────────────────

        [HttpGet("settings")]
        [Authorize(Policy = ViewPolicy)]
        public async Task<ActionResult<ApiResponse<PowerSettings>>> GetSettings(CancellationToken ct)
        {
            var settings = await _settings.GetAsync(ct);
            return Ok(ApiResponse<PowerSettings>.Ok(settings));
        }

        /// <summary>Toggles the master switch and/or auto-converge. Side effects route through
        /// MIOP §15.3: a <c>power.settings.updated</c> audit row, and a loud warning-level
        /// entry in the application log (the MIOP applied example). Turning enforcement off
        /// does not unassign anything and does not try to stop the agent.</summary>
        [HttpPut("settings")]
        [Authorize(Policy = ManagePolicy)]
        public async Task<ActionResult<ApiResponse<PowerSettings>>> PutSettings(
            [FromBody] PowerSettingsRequest request, CancellationToken ct)
        {
            // A missing or unreadable body binds to null. Both switches are optional, so null is
            // the only body refused here.
            if (request is null)
            {
                return BadRequest(ApiResponse<PowerSettings>.Fail("An enforcementEnabled value is required.", null));
            }

            // Read once so each requested value can be compared with the stored one. A value that
            // already matches is neither written nor audited, so sending enforcementEnabled true
            // while it is already on produces no log line and no audit row.
            var current = await _settings.GetAsync(ct);

            if (request.EnforcementEnabled is { } enforcement && enforcement != current.EnforcementEnabled)
            {
                // The write comes before the log and the audit, so if it throws, neither is
                // produced.
                await _settings.SetEnforcementEnabledAsync(enforcement, ct);
                // Only the log line gets the sanitized user name; the audit row receives the raw
                // Caller.
                _logger.LogWarning("Power enforcement turned {State} by {User}",
                    enforcement ? "ON" : "OFF", Sanitize(Caller));
                await AuditAsync(PowerAudit.EnforcementToggled(
                    current.EnforcementEnabled, enforcement, Caller), ct);
            }

            if (request.AutoConvergeEnabled is { } auto && auto != current.AutoConvergeEnabled)
            {
                await _settings.SetAutoConvergeEnabledAsync(auto, ct);
                _logger.LogWarning("Power auto-converge turned {State} by {User}",
                    auto ? "ON" : "OFF", Sanitize(Caller));
                await AuditAsync(PowerAudit.AutoConvergeToggled(
                    current.AutoConvergeEnabled, auto, Caller), ct);
            }

            // Re-read instead of patching current, so the response shows what the store holds now,
            // including when nothing changed.
            var updated = await _settings.GetAsync(ct);
            return Ok(ApiResponse<PowerSettings>.Ok(updated));
        }

        // ── Policies ──────────────────────────────────────────────────────────────

        [HttpGet("policies")]
        [Authorize(Policy = ViewPolicy)]
        public async Task<ActionResult<ApiResponse<IReadOnlyList<PowerPolicy>>>> GetPolicies(CancellationToken ct)
        {
            var policies = await _store.GetPoliciesAsync(ct);
            return Ok(ApiResponse<IReadOnlyList<PowerPolicy>>.Ok(policies));
        }

        [HttpPost("policies")]
        [Authorize(Policy = ManagePolicy)]
        public async Task<ActionResult<ApiResponse<PowerPolicy>>> CreatePolicy(
            [FromBody] PowerPolicyRequest request, CancellationToken ct)
        {
            // Invalid returns null for a usable body and otherwise the message sent back with the
            // 400.
            var error = Invalid(request);
            if (error is not null)
            {
                return BadRequest(ApiResponse<PowerPolicy>.Fail(error, null));
            }

            try
            {
                // The null-forgiving operator relies on Invalid having refused a null body; the
                // timestamp is the server's local time.
                var created = await _store.CreatePolicyAsync(request!, User?.Identity?.Name ?? "unknown",
                    DateTime.Now, ct);
                await AuditAsync(PowerAudit.Policy("Create", created,
                    User?.Identity?.Name ?? "unknown"), ct);
                return Ok(ApiResponse<PowerPolicy>.Ok(created));
            }
            catch (PowerDuplicatePolicyNameException ex)
            {
                // A name clash raised by the store becomes 409 Conflict carrying the store's own
                // message, and nothing is audited.
                return Conflict(ApiResponse<PowerPolicy>.Fail(ex.Message, null));
            }
        }

        [HttpPut("policies/{id:long}")]
        [Authorize(Policy = ManagePolicy)]
        public async Task<ActionResult<ApiResponse<PowerPolicy>>> UpdatePolicy(
            long id, [FromBody] PowerPolicyRequest request, CancellationToken ct)
        {
            var error = Invalid(request);
            if (error is not null)
            {
                return BadRequest(ApiResponse<PowerPolicy>.Fail(error, null));
            }

            try
            {
                // The store reports an unknown id by returning null instead of throwing, and that
                // case writes no audit row.
                var updated = await _store.UpdatePolicyAsync(id, request!, User?.Identity?.Name ?? "unknown",
                    DateTime.Now, ct);
                if (updated is null)
                {
                    return NotFound(ApiResponse<PowerPolicy>.Fail("No such power policy.", null));
                }

                await AuditAsync(PowerAudit.Policy("Update", updated,
                    User?.Identity?.Name ?? "unknown"), ct);
                return Ok(ApiResponse<PowerPolicy>.Ok(updated));
            }
            catch (PowerDuplicatePolicyNameException ex)
            {
                return Conflict(ApiResponse<PowerPolicy>.Fail(ex.Message, null));
            }
        }

        /// <summary>Deleting a policy removes its assignments too (MIOP §10.3) — there is no
        /// restore, so the activity log names every assignment that went with it.</summary>
        [HttpDelete("policies/{id:long}")]
        [Authorize(Policy = ManagePolicy)]
        public async Task<ActionResult<ApiResponse<bool>>> DeletePolicy(long id, CancellationToken ct)
        {
            // Read before the delete so the audit row can still carry the policy's fields
            // afterwards; an unknown id stops here with 404.
            var policy = await _store.GetPolicyAsync(id, ct);
            if (policy is null)
            {
                return NotFound(ApiResponse<bool>.Fail("No such power policy.", null));
            }

            // Captured before the delete — the cascade is irreversible, and the activity
            // log has to name what went with the policy.
            var cascaded = (await _store.GetAssignmentsAsync(ct))
                .Where(a => a.PolicyId == id)
                .ToList();

            // False here means the row vanished between the read above and this call. That case is
            // answered like an unknown id, and the assignments captured above are not audited.
            var deleted = await _store.DeletePolicyAsync(id, ct);
            if (!deleted)
            {
                return NotFound(ApiResponse<bool>.Fail("No such power policy.", null));
            }

            // The audit row gets the pre-delete policy and the assignments captured before the
            // cascade.
            await AuditAsync(PowerAudit.Policy("Delete", policy,
                User?.Identity?.Name ?? "unknown", cascaded), ct);
            return Ok(ApiResponse<bool>.Ok(true));
        }

        // ── Assignments ───────────────────────────────────────────────────────────

        [HttpGet("assignments")]
        [Authorize(Policy = ViewPolicy)]
        public async Task<ActionResult<ApiResponse<IReadOnlyList<PowerAssignment>>>> GetAssignments(CancellationToken ct)
        {
            var assignments = await _store.GetAssignmentsAsync(ct);
            return Ok(ApiResponse<IReadOnlyList<PowerAssignment>>.Ok(assignments));
        }

        /// <summary>Assigns a policy to an agent or a collection. A collection target carries no
        /// snapshot — it resolves to its members at read time (§10.6). An unknown collection is
        /// refused before anything is written, so a dead target can never land here. The policy
        /// must exist — an assignment that could not take effect is refused, not saved as a
        /// useless row.</summary>
        [HttpPost("assignments")]
        [Authorize(Policy = ManagePolicy)]
        public async Task<ActionResult<ApiResponse<PowerAssignment>>> CreateAssignment(
            [FromBody] PowerAssignmentRequest request, CancellationToken ct)
        {
            // Whitespace-only keys are refused here, before the trim below, so the trimmed key is
            // never empty.
            if (request is null || string.IsNullOrWhiteSpace(request.TargetKey))
            {
                return BadRequest(ApiResponse<PowerAssignment>.Fail(
                    "A policyId, targetKind and targetKey are required.", null));
            }

            // Store-level rules run before the host is asked anything — a request the
            // store refuses never needs the host call.
            var problem = PowerPolicyRules.Check(request);
            if (problem is not null)
            {
                return BadRequest(ApiResponse<PowerAssignment>.Fail(
                    PowerPolicyRules.Message(problem), null));
            }

            // Trimming happens for every target kind, so " lab " and "lab" refer to the same
            // collection.
            var key = request.TargetKey.Trim();
            if (request.TargetKind == PowerTargetKind.Agent)
            {
                // Guid.TryParse accepts several layouts, and ToString rewrites the key in
                // lowercase hyphenated form. For example, "{6F9619FF-8B86-D011-B42D-00CF4FC964FF}"
                // is stored as "6f9619ff-8b86-d011-b42d-00cf4fc964ff", so one agent cannot be
                // keyed two ways.
                if (!Guid.TryParse(key, out var agentId))
                {
                    return BadRequest(ApiResponse<PowerAssignment>.Fail(
                        "An Agent target key must be the agent id.", null));
                }

                key = agentId.ToString();
            }
            else if (request.TargetKind == PowerTargetKind.Collection
                && await _host.GetAgentGroupMembersAsync(ModuleAgentGroupKind.Collection, key, ct) is null)
            {
                // Only a null member list counts as unknown, so a collection that exists but has
                // no members is accepted. Kinds other than Agent and Collection skip both checks
                // and keep the trimmed key.
                return BadRequest(ApiResponse<PowerAssignment>.Fail("No such collection.", null));
            }

            // Checked after the target checks; the policy's name is also needed for the audit row.
            var policy = await _store.GetPolicyAsync(request.PolicyId, ct);
            if (policy is null)
            {
                return BadRequest(ApiResponse<PowerAssignment>.Fail("No such power policy.", null));
            }

            // The with expression copies the request with the normalized key in place of the one
            // the caller sent.
            var created = await _store.CreateAssignmentAsync(request with { TargetKey = key }, ct);
            await AuditAsync(PowerAudit.AssignmentCreated(created, policy.Name,
                User?.Identity?.Name ?? "unknown"), ct);
            return Ok(ApiResponse<PowerAssignment>.Ok(created));
        }

        [HttpDelete("assignments/{id:long}")]
        [Authorize(Policy = ManagePolicy)]
        public async Task<ActionResult<ApiResponse<bool>>> DeleteAssignment(long id, CancellationToken ct)
        {
            // Read before the delete so the audit row can carry the target and policy.
            var assignment = (await _store.GetAssignmentsAsync(ct)).FirstOrDefault(a => a.Id == id);
            // The short-circuit skips the delete when the id was not in the listing. Both an
            // unknown id and a delete that returns false answer 404 without an audit row.
            if (assignment is null || !await _store.DeleteAssignmentAsync(id, ct))
            {
                return NotFound(ApiResponse<bool>.Fail("No such power assignment.", null));
            }

            // The policy may be gone by now, in which case the audit row receives a null policy
            // name.
            var policy = await _store.GetPolicyAsync(assignment.PolicyId, ct);
            await AuditAsync(PowerAudit.AssignmentDeleted(assignment, policy?.Name,
                User?.Identity?.Name ?? "unknown"), ct);
            return Ok(ApiResponse<bool>.Ok(true));
        }

        [HttpPost("assignments/reorder")]
        [Authorize(Policy = ManagePolicy)]
        public async Task<ActionResult<ApiResponse<IReadOnlyList<PowerAssignment>>>> ReorderAssignments(
            [FromBody] PowerReorderRequest request, CancellationToken ct)
        {
            // The cap is checked before the store sees the list, so 501 ids answer 400 with the
            // too-many message even if each id is valid. A null request or null list falls through
            // to the next check.
            if (request?.AssignmentIds is { Count: > 500 })
            {
                return BadRequest(ApiResponse<IReadOnlyList<PowerAssignment>>.Fail(
                    PowerPolicyRules.Message(
                        new PowerInputProblem(PowerInputError.TooManyAssignments, null)),
                    null));
            }

            var ids = request?.AssignmentIds;
            // A missing list and any list ReorderAsync rejects share one 400, whose message tells
            // the caller the list must name every assignment exactly once.
            if (ids is null || !await _store.ReorderAsync(ids, ct))
            {
                return BadRequest(ApiResponse<IReadOnlyList<PowerAssignment>>.Fail(
                    "assignmentIds must list every assignment exactly once.", null));
            }

            // The requested order is audited, then the list is re-read so the response shows the
            // order the store now holds.
            await AuditAsync(PowerAudit.Reordered(ids, User?.Identity?.Name ?? "unknown"), ct);
            var assignments = await _store.GetAssignmentsAsync(ct);
            return Ok(ApiResponse<IReadOnlyList<PowerAssignment>>.Ok(assignments));
        }

        // ── Effective and reported power ──────────────────────────────────────────

        [HttpGet("agents/{id:guid}/effective-policy")]
        [Authorize(Policy = ViewPolicy)]
        public async Task<ActionResult<ApiResponse<PowerEffectivePolicy>>> GetEffectivePolicy(
            Guid id, CancellationToken ct)
        {
            // The resolver's result is returned as is; how an unknown agent resolves is left to
            // the resolver.
            var effective = await _resolver.ResolveAsync(id, ct);
            return Ok(ApiResponse<PowerEffectivePolicy>.Ok(effective));
        }

        [HttpGet("agents/{id:guid}/reported-state")]
        [Authorize(Policy = ViewPolicy)]
        public async Task<ActionResult<ApiResponse<PowerReportedStateView>>> GetReportedState(
            Guid id, CancellationToken ct)
        {
            var agentId = id;
            // The report and the effective policy come from two separate reads, not from one
            // snapshot, and PowerReportedView.Build combines them.
            var state = await _reported.GetAsync(id, ct);
            // The effective policy rides along so the screen can weigh the report's age
            // against its own freshness window (§4.5).
            var effective = await _resolver.ResolveAsync(id, ct);
            return Ok(ApiResponse<PowerReportedStateView>.Ok(
                PowerReportedView.Build(agentId, state, effective)));
        }

        /// <summary>
        /// Shared by create and update so both apply the same PowerPolicyRules check. It returns
        /// null for an acceptable body and the error text otherwise.
        /// </summary>
        private static string? Invalid(PowerPolicyRequest? request)
        {
            if (request is null)
            {
                return "A policy body is required.";
            }

            var problem = PowerPolicyRules.Check(request);
            return problem is null ? null : PowerPolicyRules.Message(problem);
        }

        /// <summary>Operator-typed text with control characters flattened, for the log line.</summary>
        internal static string Sanitize(string? text)
            => new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();

        /// <summary>
        /// Runs only after the write has succeeded, so an audit failure is logged and swallowed
        /// instead of turning a completed change into an error response. Cancellation is left out
        /// of the filter and still propagates to the caller.
        /// </summary>
        private async Task AuditAsync(AuditEvent row, CancellationToken ct)
        {
            try
            {
                await _audit.LogAsync(row, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The event type is logged so the missing row can be identified; the request still
                // returns its normal result.
                _logger.LogError(ex, "Power: the {EventType} audit row could not be written", row.EventType);
            }
        }
    }
}

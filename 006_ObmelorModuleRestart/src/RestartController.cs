/*
 * Serves the restart module's HTTP API under api/restart: settings, per-agent restart state and
 * events, the effective policy for an agent, a filtered slice of the fleet's pending restarts, and
 * CRUD for policies and their assignments. Read endpoints call the stores, resolver or fleet
 * service directly. Write endpoints go through the policy service and pass along the caller's
 * name. Policy bodies are validated here before the service sees them, and known exceptions become
 * 400 or 409 responses. Every result is wrapped in ApiResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.DTOs;
using Obmelor.Shared.Restart;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Restart;

[ApiController]
[Route("api/restart")]
[Authorize]
public sealed class RestartController : ControllerBase
{
    /// <summary>
    /// Method-level authorization policy names. They apply on top of the class-level [Authorize],
    /// so a caller must be authenticated and also satisfy the view or manage policy.
    /// </summary>
    private const string ViewPolicy = "perm:restart.view";
    private const string ManagePolicy = "perm:restart.manage";
    /// <summary>
    /// Shared not-found text for the policy get, update and delete endpoints.
    /// </summary>
    private const string NoPolicy = "No such restart policy.";
    private readonly IRestartPolicyStore _store;
    private readonly IRestartSettingsStore _settings;
    private readonly IRestartPolicyService _service;
    private readonly IModuleCron _cron;

    public RestartController(
        IRestartPolicyStore store,
        IRestartSettingsStore settings,
        IRestartPolicyService service,
        IModuleCron? cron = null)
    {
        _store = store;
        _settings = settings;
        _service = service;
        // The scheduler dependency is optional. When none is registered, the field holds null and
        // Invalid passes it unchanged to RestartPolicyRules.CheckSchedule.
        _cron = cron!;
    }

    /// <summary>
    /// Name handed to every service write. It falls back to "unknown" when the request has no
    /// identity name.
    /// </summary>
    private string Caller => User?.Identity?.Name ?? "unknown";

    // ---- settings -------------------------------------------------------------

    [HttpGet("settings")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<RestartSettings>>> GetSettings(CancellationToken ct)
        => Ok(ApiResponse<RestartSettings>.Ok(await _settings.GetAsync(ct)));

    [HttpPut("settings")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<RestartSettings>>> PutSettings(
        [FromBody] RestartSettingsRequest request, CancellationToken ct)
    {
        // A missing or unreadable body is rejected here, so the service is never called with null.
        if (request is null)
            return BadRequest(ApiResponse<RestartSettings>.Fail("A settings body is required."));
        try
        {
            return Ok(ApiResponse<RestartSettings>.Ok(await _service.SaveSettingsAsync(request, Caller, ct)));
        }
        catch (ArgumentException ex)
        {
            // Service argument errors become 400 responses, with the parameter suffix removed by
            // Clean.
            return BadRequest(ApiResponse<RestartSettings>.Fail(Clean(ex)));
        }
    }

    // ---- agent state ----------------------------------------------------------

    [HttpGet("agents/{id:guid}/state")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<RestartAgentStateRecord>>> GetAgentState(
        Guid id, [FromServices] IRestartAgentStateStore states, CancellationToken ct)
    {
        // The state store is injected per action rather than through the constructor. A null
        // result means the agent has never reported, which yields a 404.
        var state = await states.GetAsync(id, ct);
        return state is null
            ? NotFound(ApiResponse<RestartAgentStateRecord>.Fail("This agent has not reported its restart state."))
            : Ok(ApiResponse<RestartAgentStateRecord>.Ok(state));
    }

    /// <summary>
    /// The take value is passed to the store unchanged (default 20). This action applies no bounds
    /// of its own.
    /// </summary>
    [HttpGet("agents/{id:guid}/events")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<RestartAgentEvent>>>> GetAgentEvents(
        Guid id, [FromServices] IRestartAgentStateStore states, CancellationToken ct,
        [FromQuery] int take = 20)
        => Ok(ApiResponse<IReadOnlyList<RestartAgentEvent>>.Ok(
            await states.GetEventsAsync(id, take, ct)));

    [HttpGet("agents/{id:guid}/effective-policy")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<RestartEffectivePolicy>>> GetEffectivePolicy(
        Guid id, [FromServices] IRestartPolicyResolver resolver, CancellationToken ct)
    {
        // The resolver works on batches, so a single-element array is sent and the entry for this
        // id is read back from the result.
        var resolved = await resolver.ResolveManyAsync(new[] { id }, ct);
        return Ok(ApiResponse<RestartEffectivePolicy>.Ok(resolved[id]));
    }

    [HttpGet("fleet/pending")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<RestartFleetSlice>>> GetFleetPending(
        [FromServices] IRestartFleetService fleet, CancellationToken ct,
        [FromQuery] string? state = null,
        [FromQuery] int skip = 0, [FromQuery] int take = 100)
    {
        RestartState? only = null;
        if (!string.IsNullOrWhiteSpace(state))
        {
            // Enum.TryParse also accepts numeric text such as "7", even when no member has that
            // value. The int.TryParse check rejects any numeric input, so only state names pass
            // (case-insensitive).
            if (!Enum.TryParse<RestartState>(state, ignoreCase: true, out var parsed) || int.TryParse(state, out _))
                return BadRequest(ApiResponse<RestartFleetSlice>.Fail("Unknown restart state."));
            only = parsed;
        }
        // The whole fleet view is loaded, then filtered and paged in memory. RestartFleetSlice.Of
        // receives skip, take and RestartPendingFleetTool.MaxTake as the cap.
        var view = await fleet.GetAsync(ct);
        return Ok(ApiResponse<RestartFleetSlice>.Ok(
            RestartFleetSlice.Of(view, only, skip, take, RestartPendingFleetTool.MaxTake)));
    }

    // ---- policies -------------------------------------------------------------

    [HttpGet("policies")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<RestartPolicyRecord>>>> GetPolicies(CancellationToken ct)
        => Ok(ApiResponse<IReadOnlyList<RestartPolicyRecord>>.Ok(await _store.GetPoliciesAsync(ct)));

    [HttpGet("policies/{id:long}")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<RestartPolicyRecord>>> GetPolicy(long id, CancellationToken ct)
    {
        var policy = await _store.GetPolicyAsync(id, ct);
        return policy is null
            ? NotFound(ApiResponse<RestartPolicyRecord>.Fail(NoPolicy))
            : Ok(ApiResponse<RestartPolicyRecord>.Ok(policy));
    }

    [HttpPost("policies")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<RestartPolicyRecord>>> CreatePolicy(
        [FromBody] RestartPolicyRequest request, CancellationToken ct)
    {
        // Validation runs before the service call; a non-null result is the first problem found,
        // returned as a 400.
        var problem = Invalid(request);
        if (problem is not null)
            return BadRequest(ApiResponse<RestartPolicyRecord>.Fail(problem));
        try
        {
            return Ok(ApiResponse<RestartPolicyRecord>.Ok(await _service.CreatePolicyAsync(request, Caller, ct)));
        }
        catch (RestartDuplicatePolicyNameException ex)
        {
            // A policy name that is already taken maps to 409, with the exception message passed
            // through.
            return Conflict(ApiResponse<RestartPolicyRecord>.Fail(ex.Message));
        }
    }

    [HttpPut("policies/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<RestartPolicyRecord>>> UpdatePolicy(
        long id, [FromBody] RestartPolicyRequest request, CancellationToken ct)
    {
        var problem = Invalid(request);
        if (problem is not null)
            return BadRequest(ApiResponse<RestartPolicyRecord>.Fail(problem));
        try
        {
            // Null from the service means no policy has this id, so the response is 404 rather
            // than a conflict or success.
            var updated = await _service.UpdatePolicyAsync(id, request, Caller, ct);
            return updated is null
                ? NotFound(ApiResponse<RestartPolicyRecord>.Fail(NoPolicy))
                : Ok(ApiResponse<RestartPolicyRecord>.Ok(updated));
        }
        catch (RestartDuplicatePolicyNameException ex)
        {
            return Conflict(ApiResponse<RestartPolicyRecord>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// The service reports existence as a bool, and false becomes a 404.
    /// </summary>
    [HttpDelete("policies/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> DeletePolicy(long id, CancellationToken ct)
        => await _service.DeletePolicyAsync(id, Caller, ct)
            ? Ok(ApiResponse<bool>.Ok(true))
            : NotFound(ApiResponse<bool>.Fail(NoPolicy));

    // ---- assignments ----------------------------------------------------------

    [HttpGet("assignments")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<RestartAssignment>>>> GetAssignments(CancellationToken ct)
        => Ok(ApiResponse<IReadOnlyList<RestartAssignment>>.Ok(await _store.GetAssignmentsAsync(ct)));

    /// <summary>
    /// Assignment requests get no local checks. The service signals bad input by throwing
    /// ArgumentException, which becomes a 400.
    /// </summary>
    [HttpPost("assignments")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<RestartAssignment>>> CreateAssignment(
        [FromBody] RestartAssignmentRequest request, CancellationToken ct)
    {
        try
        {
            return Ok(ApiResponse<RestartAssignment>.Ok(await _service.CreateAssignmentAsync(request, Caller, ct)));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ApiResponse<RestartAssignment>.Fail(Clean(ex)));
        }
    }

    [HttpDelete("assignments/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> DeleteAssignment(long id, CancellationToken ct)
        => await _service.DeleteAssignmentAsync(id, Caller, ct)
            ? Ok(ApiResponse<bool>.Ok(true))
            : NotFound(ApiResponse<bool>.Fail("No such restart assignment."));

    [HttpPost("assignments/reorder")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<RestartAssignment>>>> ReorderAssignments(
        [FromBody] RestartReorderRequest request, CancellationToken ct)
    {
        // A list of more than 500 ids is refused before the service is called. The message text
        // comes from RestartPolicyRules, like the policy validation messages.
        if (request?.AssignmentIds is { Count: > 500 })
            return BadRequest(ApiResponse<IReadOnlyList<RestartAssignment>>.Fail(
                RestartPolicyRules.Message(new RestartInputProblem(
                    RestartInputError.TooManyAssignments, null))));
        // Both a null id list and a false result from the service produce the same 400. The
        // service returns false when the ids do not match the existing assignments one to one.
        if (request?.AssignmentIds is null || !await _service.ReorderAsync(request.AssignmentIds, Caller, ct))
            return BadRequest(ApiResponse<IReadOnlyList<RestartAssignment>>.Fail(
                "assignmentIds must list every assignment exactly once."));
        // After a successful reorder, the full list is re-read from the store so the response
        // shows the stored order.
        return Ok(ApiResponse<IReadOnlyList<RestartAssignment>>.Ok(await _store.GetAssignmentsAsync(ct)));
    }

    // ---- helpers --------------------------------------------------------------

    private string? Invalid(RestartPolicyRequest request)
    {
        // Checks run in order (body present, field rules, then the cron schedule) and stop at the
        // first problem. Null means the request is valid.
        if (request is null)
            return "A policy body is required.";
        var problem = RestartPolicyRules.Check(request);
        if (problem is not null)
            return RestartPolicyRules.Message(problem);
        // The schedule is checked against the server's local current time.
        problem = RestartPolicyRules.CheckSchedule(request.ScheduleCron, _cron, DateTime.Now);
        return problem is null ? null : RestartPolicyRules.Message(problem);
    }

    /// <summary>
    /// Strips the framework's parameter suffix. For example, "Bad day (Parameter 'days')" with
    /// ParamName "days" becomes "Bad day". With no ParamName, the message is returned as is.
    /// </summary>
    private static string Clean(ArgumentException ex)
        => ex.ParamName is null ? ex.Message : ex.Message.Replace($" (Parameter '{ex.ParamName}')", "");
}

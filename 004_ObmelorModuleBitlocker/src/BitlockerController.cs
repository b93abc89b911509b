/*
 * Serves the BitLocker module over HTTP under api/bitlocker, wrapping each store or service result
 * in ApiResponse and mapping it to a status code. The constructor keeps only the policy and
 * settings stores; the resolver, volume store, host, enforcement, PIN service and the protect and
 * encrypt flows are injected per action with FromServices. An ArgumentException from a store
 * becomes 400 and a missing item 404. A duplicate policy name becomes 409, as does any protect or
 * encrypt outcome other than Started.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Authorization;
using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// REST over the BitLocker stores: settings, policies, assignments and their order, per-agent overrides, the
/// effective policy, the reported volumes, an apply now, the PINs, and protect / encrypt. Reading needs bitlocker.view,
/// changing bitlocker.manage, a Decrypt override also bitlocker.decrypt, a PIN reveal bitlocker.pin.reveal.
/// </summary>
[ApiController]
[Microsoft.AspNetCore.Mvc.Route("api/bitlocker")]
[Authorize]
public sealed class BitlockerController : ControllerBase
{
    /// <summary>
    /// These name the authorization policies used on actions; the class-level Authorize still
    /// requires an authenticated user on every action.
    /// </summary>
    private const string ViewPolicy = "perm:bitlocker.view";
    private const string ManagePolicy = "perm:bitlocker.manage";

    private readonly IBitlockerPolicyStore _policies;
    private readonly IBitlockerSettingsStore _settings;

    public BitlockerController(IBitlockerPolicyStore policies, IBitlockerSettingsStore settings)
    {
        _policies = policies;
        _settings = settings;
    }

    /// <summary>
    /// The actor name handed to the stores; a request whose identity has no name is recorded as
    /// "unknown".
    /// </summary>
    private string Username => User.Identity?.Name ?? "unknown";

    [HttpGet("settings")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerSettings>>> GetSettings(CancellationToken ct) =>
        Ok(ApiResponse<BitlockerSettings>.Ok(await _settings.GetAsync(ct)));

    [HttpPut("settings")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerSettings>>> PutSettings([FromBody] BitlockerSettings body, CancellationToken ct)
    {
        // Validation of the settings happens in the store: an ArgumentException it throws is
        // answered 400 with its message, and any other exception propagates.
        try
        {
            var saved = await _settings.SaveAsync(body, Username, ct);
            return Ok(ApiResponse<BitlockerSettings>.Ok(saved));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ApiResponse<BitlockerSettings>.Fail(ex.Message));
        }
    }

    [HttpGet("policies")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BitlockerPolicy>>>> GetPolicies(CancellationToken ct) =>
        Ok(ApiResponse<IReadOnlyList<BitlockerPolicy>>.Ok(await _policies.GetPoliciesAsync(ct)));

    /// <summary>
    /// Create and update share PolicyAsync, so a null result is 404, a duplicate name is 409 and an
    /// invalid request is 400.
    /// </summary>
    [HttpPost("policies")]
    [Authorize(Policy = ManagePolicy)]
    public Task<ActionResult<ApiResponse<BitlockerPolicy>>> CreatePolicy([FromBody] BitlockerPolicyRequest body, CancellationToken ct) =>
        PolicyAsync(async () => await _policies.CreatePolicyAsync(body, Username, ct));

    [HttpPut("policies/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public Task<ActionResult<ApiResponse<BitlockerPolicy>>> UpdatePolicy(long id, [FromBody] BitlockerPolicyRequest body, CancellationToken ct) =>
        PolicyAsync(() => _policies.UpdatePolicyAsync(id, body, Username, ct));

    /// <summary>
    /// The store's bool tells whether a policy was deleted; false maps to 404.
    /// </summary>
    [HttpDelete("policies/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> DeletePolicy(long id, CancellationToken ct) =>
        await _policies.DeletePolicyAsync(id, Username, ct)
            ? Ok(ApiResponse<bool>.Ok(true))
            : NotFound(ApiResponse<bool>.Fail("No such BitLocker policy."));

    [HttpGet("assignments")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BitlockerAssignment>>>> GetAssignments(CancellationToken ct) =>
        Ok(ApiResponse<IReadOnlyList<BitlockerAssignment>>.Ok(await _policies.GetAssignmentsAsync(ct)));

    [HttpPost("assignments")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerAssignment>>> AddAssignment([FromBody] BitlockerAssignmentRequest body, CancellationToken ct)
    {
        try
        {
            var added = await _policies.AddAssignmentAsync(body, Username, ct);
            // A null from the store is reported as a missing policy (404); invalid fields raise
            // ArgumentException and give 400.
            return added is null
                ? NotFound(ApiResponse<BitlockerAssignment>.Fail("No such BitLocker policy."))
                : Ok(ApiResponse<BitlockerAssignment>.Ok(added));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ApiResponse<BitlockerAssignment>.Fail(ex.Message));
        }
    }

    [HttpDelete("assignments/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> DeleteAssignment(long id, CancellationToken ct) =>
        await _policies.DeleteAssignmentAsync(id, Username, ct)
            ? Ok(ApiResponse<bool>.Ok(true))
            : NotFound(ApiResponse<bool>.Fail("No such BitLocker assignment."));

    [HttpPut("assignments/order")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> Reorder([FromBody] BitlockerReorderRequest body, CancellationToken ct)
    {
        try
        {
            // False from the store is reported as a list that does not name each existing
            // assignment exactly once; both false and an ArgumentException give 400.
            return await _policies.ReorderAsync(body, Username, ct)
                ? Ok(ApiResponse<bool>.Ok(true))
                : BadRequest(ApiResponse<bool>.Fail("assignmentIds must list existing assignments, each once."));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ApiResponse<bool>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// The resolver's result is returned as 200 whatever its mode, including None.
    /// </summary>
    [HttpGet("agents/{id:guid}/effective-policy")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerEffectivePolicy>>> GetEffectivePolicy(Guid id,
        [FromServices] IBitlockerPolicyResolver resolver, CancellationToken ct) =>
        Ok(ApiResponse<BitlockerEffectivePolicy>.Ok(await resolver.ResolveAsync(id, ct)));

    [HttpGet("agents/{id:guid}/volumes")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerVolumesView>>> GetVolumes(Guid id,
        [FromServices] IBitlockerVolumeStore volumes, CancellationToken ct) =>
        Ok(ApiResponse<BitlockerVolumesView>.Ok(await volumes.GetAsync(id, ct)));

    [HttpPut("agents/{id:guid}/override")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerOverride>>> SetOverride(Guid id, [FromBody] BitlockerOverrideRequest body,
        [FromServices] IModuleHost host, [FromServices] IAuthorizationService authorization, CancellationToken ct)
    {
        // The agent must exist before anything else is checked, so an unknown id gives 404 even
        // for an unconfirmed request.
        var agent = (await host.GetAgentsAsync([id], ct)).FirstOrDefault();
        if (agent is null)
            return NotFound(ApiResponse<BitlockerOverride>.Fail("No such agent."));
        // Every override mode needs Confirm; only Decrypt adds further checks.
        if (!body.Confirm)
            return BadRequest(ApiResponse<BitlockerOverride>.Fail("An override must be confirmed."));
        if (body.Mode == BitlockerOverrideMode.Decrypt)
        {
            // The decrypt permission is checked here in code because it applies to this one mode,
            // on top of the manage policy the attribute enforces.
            if (!(await authorization.AuthorizeAsync(User, PermissionPolicy.For(BitlockerModule.DecryptPermission))).Succeeded)
                return StatusCode(403, ApiResponse<BitlockerOverride>.Fail("A Decrypt override requires bitlocker.decrypt."));
            // The typed hostname must equal the agent's hostname exactly, case included, because
            // != on strings is an ordinal comparison.
            if (body.ConfirmHostname != agent.Hostname)
                return BadRequest(ApiResponse<BitlockerOverride>.Fail(BitlockerOverrideRequest.WrongHostname));
        }
        // The store gets the mode, the reason and the acting user, and its override is returned as
        // 200.
        return Ok(ApiResponse<BitlockerOverride>.Ok(await _policies.SetOverrideAsync(id, body.Mode, body.Reason, Username, ct)));
    }

    [HttpDelete("agents/{id:guid}/override")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> ClearOverride(Guid id, CancellationToken ct) =>
        await _policies.ClearOverrideAsync(id, Username, ct)
            ? Ok(ApiResponse<bool>.Ok(true))
            : NotFound(ApiResponse<bool>.Fail("The agent has no BitLocker override."));

    /// <summary>
    /// ReevaluateAsync runs enforcement on its retry path, so an agent left Failed for the same
    /// desired state is sent again. The outcome's enum name is the body, with 200 even for Offline,
    /// NotLicensed or NoAction.
    /// </summary>
    [HttpPost("agents/{id:guid}/apply")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<string>>> Apply(Guid id, [FromServices] IBitlockerEnforcement enforcement, CancellationToken ct) =>
        Ok(ApiResponse<string>.Ok((await enforcement.ReevaluateAsync(id, ct)).ToString()));

    /// <summary>
    /// The PIN service's outcome goes through Pin, so Set or Cleared becomes the body and Invalid
    /// becomes 400.
    /// </summary>
    [HttpPut("policies/{id:long}/pin")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<string>>> SetPolicyPin(long id, [FromBody] BitlockerPinRequest body,
        [FromServices] IBitlockerPinService pins, CancellationToken ct) =>
        Pin(await pins.SetPolicyPinAsync(id, body.Pin, Username, ct));

    /// <summary>
    /// Only the view policy is on the route; the service receives the whole User, and its Forbidden
    /// outcome is turned into 403 by Pin.
    /// </summary>
    [HttpPost("policies/{id:long}/pin/reveal")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<string>>> RevealPolicyPin(long id, [FromServices] IBitlockerPinService pins, CancellationToken ct) =>
        Pin(await pins.RevealPolicyPinAsync(id, User, ct));

    [HttpPut("agents/{id:guid}/pin")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<string>>> SetAgentPin(Guid id, [FromBody] BitlockerPinRequest body,
        [FromServices] IBitlockerPinService pins, CancellationToken ct) =>
        Pin(await pins.SetAgentPinAsync(id, body.Pin, Username, ct));

    [HttpPost("agents/{id:guid}/pin/reveal")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<string>>> RevealAgentPin(Guid id, [FromServices] IBitlockerPinService pins, CancellationToken ct) =>
        Pin(await pins.RevealAgentPinAsync(id, User, ct));

    /// <summary>
    /// The GET only returns a plan; the POST on the same route starts the change and needs the
    /// manage policy.
    /// </summary>
    [HttpGet("agents/{id:guid}/protect")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerProtectPlan>>> ProtectPlan(Guid id, [FromServices] IBitlockerProtectAndManage protect, CancellationToken ct) =>
        Ok(ApiResponse<BitlockerProtectPlan>.Ok(await protect.PlanAsync(id, ct)));

    [HttpPost("agents/{id:guid}/protect")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerProtectResult>>> Protect(Guid id, [FromBody] BitlockerProtectRequest body,
        [FromServices] IBitlockerProtectAndManage protect, CancellationToken ct) =>
        Run(await protect.ProtectAsync(id, body, Username, ct));

    /// <summary>
    /// The encrypt plan uses the same plan type as protect and only reads; the POST below starts
    /// it.
    /// </summary>
    [HttpGet("agents/{id:guid}/encrypt")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerProtectPlan>>> EncryptPlan(Guid id, [FromServices] IBitlockerEncryptAndManage encrypt, CancellationToken ct) =>
        Ok(ApiResponse<BitlockerProtectPlan>.Ok(await encrypt.PlanAsync(id, ct)));

    [HttpPost("agents/{id:guid}/encrypt")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<BitlockerProtectResult>>> Encrypt(Guid id, [FromBody] BitlockerProtectRequest body,
        [FromServices] IBitlockerEncryptAndManage encrypt, CancellationToken ct) =>
        Run(await encrypt.EncryptAsync(id, body, Username, ct));

    /// <summary>Started is 200; every other outcome is 409 with the outcome as the message.</summary>
    private ActionResult<ApiResponse<BitlockerProtectResult>> Run(BitlockerProtectResult result) =>
        result.Outcome == BitlockerProtectOutcome.Started
            ? Ok(ApiResponse<BitlockerProtectResult>.Ok(result))
            : Conflict(ApiResponse<BitlockerProtectResult>.Fail(result.Outcome.ToString(), result));

    /// <summary>
    /// Maps each PIN outcome to a status. Revealed returns the plain PIN as the body, and any
    /// outcome not listed becomes 500 with the PIN withheld.
    /// </summary>
    private ActionResult<ApiResponse<string>> Pin(BitlockerPinResult result) => result.Outcome switch
    {
        BitlockerPinOutcome.Set or BitlockerPinOutcome.Cleared => Ok(ApiResponse<string>.Ok(result.Outcome.ToString())),
        BitlockerPinOutcome.Revealed => Ok(ApiResponse<string>.Ok(result.Pin!)),
        BitlockerPinOutcome.Invalid => BadRequest(ApiResponse<string>.Fail("A PIN is 4 to 20 digits.")),
        BitlockerPinOutcome.NotFound => NotFound(ApiResponse<string>.Fail("Nothing found to set or reveal.")),
        BitlockerPinOutcome.Forbidden => StatusCode(403, ApiResponse<string>.Fail("Revealing a PIN requires bitlocker.pin.reveal.")),
        _ => StatusCode(500, ApiResponse<string>.Fail("The reveal could not be audited, so the PIN was withheld."))
    };

    /// <summary>
    /// Shared by create and update: a null policy gives 404, an ArgumentException 400 and a
    /// duplicate name 409, while any other exception propagates.
    /// </summary>
    private async Task<ActionResult<ApiResponse<BitlockerPolicy>>> PolicyAsync(Func<Task<BitlockerPolicy?>> change)
    {
        try
        {
            return await change() is { } policy
                ? Ok(ApiResponse<BitlockerPolicy>.Ok(policy))
                : NotFound(ApiResponse<BitlockerPolicy>.Fail("No such BitLocker policy."));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ApiResponse<BitlockerPolicy>.Fail(ex.Message));
        }
        catch (BitlockerDuplicatePolicyNameException ex)
        {
            // A duplicate name is a conflict with existing data rather than a malformed request,
            // hence 409 instead of 400.
            return Conflict(ApiResponse<BitlockerPolicy>.Fail(ex.Message));
        }
    }
}

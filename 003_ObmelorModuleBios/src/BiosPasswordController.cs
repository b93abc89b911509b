using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Bios;

/// <summary>
/// Sets, changes and removes a device's BIOS admin password. A WRONG current
/// one changes nothing; losing the new one locks every later BIOS change.
/// No request blocks on the machine: changes are queued for the agent.
/// Reading needs the view permission, changing needs the password permission.
/// </summary>
[ApiController]
[Authorize(Policy = "perm:bios.view")]
public sealed class BiosPasswordController : ControllerBase
{
    /// <summary>
    /// The most agents one bulk request may name.
    /// </summary>
    public const int MaxBulkAgents = 500;

    private readonly IBiosPasswordService _service;
    private readonly IBiosPasswordEscrowStore _escrow;

    public BiosPasswordController(IBiosPasswordService service, IBiosPasswordEscrowStore escrow)
    {
        _service = service;
        _escrow = escrow;
    }

    /// <summary>
    /// Requests without a named identity are attributed to "unknown" rather than rejected here.
    /// </summary>
    private string Caller => User.Identity?.Name ?? "unknown";

    /// <summary>
    /// Sets, changes or removes the agent's BIOS admin password. The new and
    /// the current password arrive by reference, as Secret credential ids
    /// (the escrowed one when neither current field is set). The change is
    /// queued for the agent, not awaited.
    /// </summary>
    /// <remarks>
    /// Sent answers 200, NotFound 404, CredentialNotAllowed 403,
    /// InvalidRequest and PasswordFileNotAllowed 400; every other outcome
    /// answers 200 with a failed response.
    /// </remarks>
    [HttpPost("api/agents/{agentId:guid}/bios-password")]
    [Authorize(Policy = "perm:bios.password")]
    public async Task<ActionResult<ApiResponse<BiosPasswordSendResult>>> SetPassword(
        Guid agentId, [FromBody] BiosPasswordChangeRequest request, CancellationToken ct)
    {
        // The outcome, not an exception, decides the status; the same explanation text is sent for
        // success and failure.
        var outcome = await _service.SetAsync(agentId, request.ToChange(), Caller, ct);
        var text = BiosPasswordService.Explain(outcome.Outcome);
        return outcome.Outcome switch
        {
            BiosPasswordSendOutcome.Sent => Ok(ApiResponse<BiosPasswordSendResult>.Ok(outcome, text)),
            BiosPasswordSendOutcome.NotFound => NotFound(ApiResponse<BiosPasswordSendResult>.Fail(text, outcome)),
            BiosPasswordSendOutcome.CredentialNotAllowed =>
                StatusCode(StatusCodes.Status403Forbidden, ApiResponse<BiosPasswordSendResult>.Fail(text, outcome)),
            BiosPasswordSendOutcome.InvalidRequest or BiosPasswordSendOutcome.PasswordFileNotAllowed
                => BadRequest(ApiResponse<BiosPasswordSendResult>.Fail(text, outcome)),
            // Other outcomes are not failures of the call — `Success` and the text say.
            _ => Ok(ApiResponse<BiosPasswordSendResult>.Fail(text, outcome)),
        };
    }

    /// <summary>
    /// The set/change of one password across many agents, queued against
    /// each agent's next report. Up to <see cref="MaxBulkAgents"/> agent ids;
    /// each agent's outcome is returned, and the response succeeds only when
    /// every one was sent.
    /// </summary>
    [HttpPost("api/bios/password")]
    [Authorize(Policy = "perm:bios.password")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BiosPasswordSendResult>>>> SetPasswordBulk(
        [FromBody] BiosPasswordBulkRequest request, CancellationToken ct)
    {
        var targets = request.AgentIds;
        if (targets is null || targets.Count <= 0 || targets.Count > MaxBulkAgents)
        {
            // An empty, missing or oversized list is refused before anything is queued, so no
            // agent gets a partial batch.
            return BadRequest(ApiResponse<IReadOnlyList<BiosPasswordSendResult>>.Fail(
                $"Pass between 1 and {MaxBulkAgents} agent ids."));
        }

        // The bulk body is mapped field by field into the same change record the single-agent path
        // builds with ToChange.
        var outcomes = await _service.SetManyAsync(
            targets, new BiosPasswordChange(
                request.Mode, request.NewCredentialId,
                request.CurrentCredentialId, request.CurrentIsNone), Caller, ct);
        // Success is judged by count alone: one agent that is not Sent turns the whole response
        // into a failure while still returning every outcome.
        var sent = outcomes.Count(r => r.Outcome == BiosPasswordSendOutcome.Sent);
        // The answer is 200 either way; callers read Success and the per-agent outcomes rather
        // than the status code.
        return Ok(sent == outcomes.Count
            ? ApiResponse<IReadOnlyList<BiosPasswordSendResult>>.Ok(outcomes, $"Sent to {sent} agent(s).")
            : ApiResponse<IReadOnlyList<BiosPasswordSendResult>>.Fail(
                $"Sent to {sent} of {outcomes.Count} agent(s); see each outcome.", outcomes));
    }

    /// <summary>
    /// The agent's BIOS-password escrow record.
    /// </summary>
    [HttpGet("api/agents/{agentId:guid}/bios-password")]
    public async Task<ActionResult<ApiResponse<BiosPasswordEscrow>>> GetEscrow(
        Guid agentId, CancellationToken ct) =>
        Ok(ApiResponse<BiosPasswordEscrow>.Ok(await _escrow.GetAsync(agentId, ct)));
}

/*
 * Exposes HTTP endpoints to list, read, create, replace and delete BIOS baselines, and to read
 * compliance for one agent or for the whole fleet. Reads go to the baseline store or the
 * compliance service. Creating and replacing both go through BiosBaselineService.SaveAsync, whose
 * result Answer turns into 200, 404, 409 or 400. The class-level bios.view policy applies to every
 * action, and the write actions add bios.baselines.manage, so a writer must satisfy both policies.
 */
using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Bios;

/// <summary>
/// Baselines and compliance. Reading them is observation, so <c>bios.view</c>. Writing one is
/// configuration, so <c>bios.baselines.manage</c> sits on the write endpoints alone - and none of them
/// touches a device.
/// </summary>
[ApiController]
[Authorize(Policy = "perm:bios.view")]
public sealed class BiosBaselinesController : ControllerBase
{
    /// <summary>
    /// Serves single-baseline reads only; the baseline listing comes from the compliance service as
    /// summaries.
    /// </summary>
    private readonly IBiosBaselineStore _baselines;
    /// <summary>
    /// Every write, whether create, replace or delete, goes through this service.
    /// </summary>
    private readonly BiosBaselineService _writer;
    private readonly BiosComplianceService _compliance;

    public BiosBaselinesController(
        IBiosBaselineStore baselines, BiosBaselineService writer, BiosComplianceService compliance)
    {
        _baselines = baselines;
        _writer = writer;
        _compliance = compliance;
    }

    [HttpGet("api/bios/baselines")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BiosBaselineSummary>>>> GetBaselines(CancellationToken ct)
    {
        var baselines = await _compliance.GetBaselineSummariesAsync(ct);

        return Ok(ApiResponse<IReadOnlyList<BiosBaselineSummary>>.Ok(baselines));
    }

    [HttpGet("api/bios/baselines/{id:guid}")]
    public async Task<ActionResult<ApiResponse<BiosBaseline>>> GetBaseline(Guid id, CancellationToken ct)
    {
        var baseline = await _baselines.GetAsync(id, ct);

        // A missing id comes back from the store as null and is answered with 404, not an empty
        // success.
        return baseline is null
            ? NotFound(ApiResponse<BiosBaseline>.Fail("Baseline not found."))
            : Ok(ApiResponse<BiosBaseline>.Ok(baseline));
    }

    /// <summary>Create a baseline. The body is a <see cref="BiosBaselineRequest"/>.</summary>
    [HttpPost("api/bios/baselines")]
    [Authorize(Policy = "perm:bios.baselines.manage")]
    public async Task<ActionResult<ApiResponse<BiosBaseline>>> Create(
        [FromBody] BiosBaselineRequest request, CancellationToken ct)
    {
        // A null id tells SaveAsync to create. The caller's identity name, or "unknown" when there
        // is none, is passed as the saving user.
        var result = await _writer.SaveAsync(null, request, User.Identity?.Name ?? "unknown", ct);

        return Answer(result);
    }

    /// <summary>
    /// Replace a baseline, settings and all, and measure the fleet against the new version at once.
    /// </summary>
    [HttpPut("api/bios/baselines/{id:guid}")]
    [Authorize(Policy = "perm:bios.baselines.manage")]
    public async Task<ActionResult<ApiResponse<BiosBaseline>>> Update(
        Guid id, [FromBody] BiosBaselineRequest request, CancellationToken ct)
    {
        // Same call as Create but with the route id, so the save targets that baseline. Answer
        // maps a NotFound result to 404.
        var result = await _writer.SaveAsync(id, request, User.Identity?.Name ?? "unknown", ct);

        return Answer(result);
    }

    [HttpDelete("api/bios/baselines/{id:guid}")]
    [Authorize(Policy = "perm:bios.baselines.manage")]
    public async Task<ActionResult<ApiResponse<Guid>>> Delete(Guid id, CancellationToken ct)
    {
        var deleted = await _writer.DeleteAsync(id, User.Identity?.Name ?? "unknown", ct);

        // DeleteAsync reporting false, meaning nothing was deleted, is answered as 404.
        return deleted
            ? Ok(ApiResponse<Guid>.Ok(id, "Baseline deleted. Nothing was written to any machine."))
            : NotFound(ApiResponse<Guid>.Fail("Baseline not found."));
    }

    [HttpGet("api/agents/{agentId:guid}/bios-compliance")]
    public async Task<ActionResult<ApiResponse<BiosAgentCompliance>>> GetAgentCompliance(
        Guid agentId, CancellationToken ct)
    {
        var compliance = await _compliance.GetAgentAsync(agentId, ct);

        // A null from the compliance service means the agent is unknown and is answered with 404.
        return compliance is null
            ? NotFound(ApiResponse<BiosAgentCompliance>.Fail("Agent not found."))
            : Ok(ApiResponse<BiosAgentCompliance>.Ok(compliance));
    }

    [HttpGet("api/bios/compliance")]
    public async Task<ActionResult<ApiResponse<BiosFleetCompliance>>> GetFleetCompliance(CancellationToken ct)
    {
        var compliance = await _compliance.GetFleetAsync(ct);

        return Ok(ApiResponse<BiosFleetCompliance>.Ok(compliance));
    }

    /// <summary>
    /// Checks in a fixed order: a saved baseline wins, then NotFound. Only after both fail is
    /// Problem read, with the null-forgiving operator, so every result reaching this method must
    /// carry one of the three.
    /// </summary>
    private ActionResult<ApiResponse<BiosBaseline>> Answer(BiosBaselineSaveResult result)
    {
        if (result.Baseline is { } baseline)
        {
            return Ok(ApiResponse<BiosBaseline>.Ok(
                baseline, "Baseline saved. Drift re-evaluated; nothing was written to any machine."));
        }

        if (result.NotFound)
            return NotFound(ApiResponse<BiosBaseline>.Fail("Baseline not found."));

        var problem = result.Problem!;
        // For example, Error "NameTooLong" gives 400 with Explain's sentence and the list
        // ["NameTooLong"], while "NameTaken" gives 409 with the sentence alone.
        var message = BiosBaselineProblems.Explain(problem);

        // A duplicate name is a conflict with what is already there; everything else is a bad request.
        return problem.Error == "NameTaken"
            ? Conflict(ApiResponse<BiosBaseline>.Fail(message))
            : BadRequest(ApiResponse<BiosBaseline>.Fail(message, new List<string> { problem.Error }));
    }
}

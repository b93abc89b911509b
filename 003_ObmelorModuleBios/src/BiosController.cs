using Obmelor.Module.Abstractions;
using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Bios;

/// <summary>
/// The catalogue and the fleet's BIOS settings, under <c>bios.view</c>: it is fleet observation, not
/// configuration.
/// </summary>
[ApiController]
[Authorize(Policy = "perm:bios.view")]
public sealed class BiosController : ControllerBase
{
    private readonly IBiosStore _store;
    private readonly IModuleHost _host;
    private readonly IBiosSender _sender;

    public BiosController(IBiosStore store, IModuleHost host, IBiosSender sender)
    {
        _store = store;
        _host = host;
        _sender = sender;
    }

    /// <summary>
    /// One device's settings.
    /// </summary>
    [HttpGet("api/agents/{agentId:guid}/bios-settings")]
    public async Task<ActionResult<ApiResponse<BiosAgentView>>> GetAgentSettings(Guid agentId, CancellationToken ct)
    {
        // A null view is the only case answered as NotFound; what makes an agent unknown is
        // decided by BiosAgentViews, not here.
        var view = await BiosAgentViews.GetAsync(_host, _store, agentId, ct);

        return view is null
            ? NotFound(ApiResponse<BiosAgentView>.Fail("Agent not found."))
            : Ok(ApiResponse<BiosAgentView>.Ok(view));
    }

    /// <summary>
    /// Ask the device to re-read its settings.
    /// </summary>
    [HttpPost("api/agents/{agentId:guid}/bios-settings/refresh")]
    public async Task<ActionResult<ApiResponse<BiosSendOutcome>>> Refresh(Guid agentId, CancellationToken ct)
    {
        // The outcome is passed through as the response data even on failure, so the page can word
        // or act on each reason.
        var outcome = await _sender.RequestCollectAsync(agentId, ct);

        // Only an unknown agent is a 404. Unlicensed, unsupported and disconnected are answered
        // 200 with a failed body carrying the outcome, so a client tells them apart by the
        // outcome, not the status.
        return outcome == BiosSendOutcome.NotFound
            ? NotFound(ApiResponse<BiosSendOutcome>.Fail(Explain(outcome), outcome))
            : Ok(outcome == BiosSendOutcome.Sent
                ? ApiResponse<BiosSendOutcome>.Ok(outcome, Explain(outcome))
                : ApiResponse<BiosSendOutcome>.Fail(Explain(outcome), outcome));
    }

    /// <summary>
    /// What the fleet can be standardised on: every model a device exists of, the settings a
    /// baseline may manage, and the values the firmware itself says it accepts.
    /// </summary>
    [HttpGet("api/bios/catalog")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BiosCatalogEntry>>>> GetCatalog(
        [FromQuery] string? vendor, [FromQuery] string? model, CancellationToken ct)
    {
        // Both filters are optional and passed through as given; how a null or empty vendor or
        // model narrows the list is the store's rule.
        var catalog = await _store.GetCatalogAsync(vendor, model, ct);

        return Ok(ApiResponse<IReadOnlyList<BiosCatalogEntry>>.Ok(catalog));
    }

    /// <summary>
    /// The models behind the catalogue, whether or not any of them has anything to manage: the choice a
    /// baseline is made against, where <c>/catalog</c> answers what it can be made of.
    /// </summary>
    [HttpGet("api/bios/catalog/models")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BiosModelSummary>>>> GetModels(CancellationToken ct)
    {
        var models = await _store.GetModelsAsync(ct);

        return Ok(ApiResponse<IReadOnlyList<BiosModelSummary>>.Ok(models));
    }

    /// <summary>The whole fleet's BIOS versions.</summary>
    [HttpGet("api/bios/fleet")]
    public async Task<ActionResult<ApiResponse<BiosFleetSummary>>> GetFleet(CancellationToken ct)
    {
        var summary = await _store.GetFleetSummaryAsync(ct);

        return Ok(ApiResponse<BiosFleetSummary>.Ok(summary));
    }

    /// <summary>
    /// The readable wording of a send outcome.
    /// </summary>
    internal static string Explain(BiosSendOutcome outcome)
        => outcome switch
        {
            BiosSendOutcome.NotLicensed => "BIOS configuration is not licensed on this server.",
            BiosSendOutcome.NotSupported => "BIOS settings are collected on Windows agents only.",
            BiosSendOutcome.NotConnected => "The agent is not connected.",
            BiosSendOutcome.NotFound => "Agent not found.",
            _ => "Collect requested.",
        };
}

/*
 * Exposes BIOS baselines and drift as four IModuleMcpTool implementations. Two read tools and two
 * write tools. Each tool resolves its services from context.Services on every call, checks its own
 * arguments, and turns a bad GUID or a missing record into a ModuleMcpToolException with a short
 * message. The read tools go to BiosComplianceService, or to IBiosBaselineStore for a single
 * baseline. The save tool builds a BiosBaselineRequest for BiosBaselineService.SaveAsync. Only the
 * delete tool is destructive: it first answers GetConfirmationValueAsync with the stored baseline
 * name and then deletes through BiosBaselineService.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bios;

/// <summary>
/// BIOS baselines and per-agent drift.
///
/// The reads answer from the stored observation - they never query a machine.
/// The write only saves what should be true; because firmware passwords are
/// withheld, no tool here can set a password for the customer.
/// </summary>
public sealed class BiosBaselinesTool : IModuleMcpTool
{
    public string Name => "bios_baselines";
    public string Description => "Returns the BIOS baselines: per vendor and model match (exact model " +
                                 "string or a prefix ending in *), the raw vendor attribute names and desired values, enabled flag, " +
                                 "and how many agents each governs now with their compliant / drifted / unknown counts (0 agents = " +
                                 "matches nothing, NOT 'all compliant'). With 'id', one " +
                                 "baseline. Read only.";
    /// <summary>
    /// Both read tools share this permission. The save and delete tools need
    /// "bios.baselines.manage", the same string BiosAccess.CanManageAsync checks for the pages.
    /// </summary>
    public string RequiredPermission => "bios.view";
    public bool IsDestructive => false;
    /// <summary>
    /// This tool is not destructive, so it returns null and demands no confirmation value.
    /// </summary>
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// The schema is parsed once per tool instance. Clone() gives a standalone element that stays
    /// usable apart from the parsed JsonDocument.
    /// </summary>
    public JsonElement InputSchema { get; } = JsonDocument.Parse(
        """{"type":"object","properties":{"id":{"type":"string","description":"A baseline id (GUID). Omit for all baselines."}}}""").RootElement.Clone();

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var id = context.GetString("id");
        // A missing or empty id falls through to the summaries of all baselines, so {"id":""}
        // behaves like no argument at all.
        if (!string.IsNullOrEmpty(id))
        {
            if (!Guid.TryParse(id, out var baselineId))
                throw new ModuleMcpToolException("id must be a baseline id (GUID).");
            // A single baseline comes back as the stored record, with no agent counts. A null from
            // the store becomes "Baseline not found."
            return await context.Services.GetRequiredService<IBiosBaselineStore>()
                       .GetAsync(baselineId, ct)
                   ?? throw new ModuleMcpToolException("Baseline not found.");
        }

        var compliance = context.Services.GetRequiredService<BiosComplianceService>();
        // The list is wrapped under a Baselines property, so an empty store still yields an object
        // rather than a bare empty array.
        return new { Baselines = await compliance.GetBaselineSummariesAsync(ct) };
    }
}

/// <summary>
/// What BIOS drift is there? With an agent id it is that machine's state and
/// every attribute against the firmware; without, the fleet rollup.
/// </summary>
public sealed class BiosComplianceTool : IModuleMcpTool
{
    public string Name => "bios_compliance";
    public string Description => "Returns BIOS drift, evaluated on the server from what agents last reported. With " +
                                 "agentId: that agent's state (Compliant, Drifted, Unknown, NoBaseline, NotSupported, NotReported), the " +
                                 "baseline that matched and every managed attribute current vs desired (NotApplicable = this machine's " +
                                 "firmware does not carry it). Without: the fleet rollup by model with every agent's drift. Unknown and " +
                                 "NotSupported are never drift. Read only.";
    public string RequiredPermission => "bios.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => Task.FromResult<string?>(null);

    public JsonElement InputSchema { get; } = JsonDocument.Parse(
        """{"type":"object","properties":{"agentId":{"type":"string","description":"An agent id (GUID). Omit for the fleet."}}}""").RootElement.Clone();

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var compliance = context.Services.GetRequiredService<BiosComplianceService>();
        var agentId = context.GetString("agentId");
        // With no agentId, the fleet rollup is returned as GetFleetAsync produced it, unwrapped.
        if (string.IsNullOrEmpty(agentId))
            return await compliance.GetFleetAsync(ct);

        if (!Guid.TryParse(agentId, out var id))
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");
        // A well-formed GUID that GetAgentAsync cannot resolve returns null, and that is reported
        // as "Agent not found."
        return await compliance.GetAgentAsync(id, ct)
               ?? throw new ModuleMcpToolException("Agent not found.");
    }
}

/// <summary>
/// Create or change a baseline. "Save baseline" means save what these machines
/// should become and re-evaluate drift - nothing here writes to a machine.
/// Firmware passwords cannot be saved (they are withheld on read and never
/// round-trip).
/// </summary>
public sealed class BiosBaselineSaveTool : IModuleMcpTool
{
    public string Name => "bios_baseline_save";
    public string Description => "Creates a BIOS baseline, or replaces one when 'id' is given (the " +
                                 "settings are the whole desired set, not a patch). Settings use the RAW vendor attribute " +
                                 "names and values from bios_catalog for that vendor/model - enumerations must be legal " +
                                 "values, integers inside the bounds; read-only, ordered-list and withheld attributes are " +
                                 "refused. Saving re-evaluates drift only: NOTHING is written to any machine.";
    public string RequiredPermission => "bios.baselines.manage";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => Task.FromResult<string?>(null);

    public JsonElement InputSchema { get; } = JsonDocument.Parse("""
{"type":"object","properties":{
  "id":{"type":"string","description":"Baseline id (GUID) to replace. Omit to create."},
  "name":{"type":"string"},
  "description":{"type":"string"},
  "vendor":{"type":"string","description":"The vendor exactly as bios_catalog lists it (only vendors agents have reported)."},
  "modelMatch":{"type":"string","description":"The exact model string, or a prefix ending in * (e.g. 'Latitude 54*')."},
  "enabled":{"type":"boolean","description":"Default true. A disabled baseline is not evaluated."},
  "settings":{"type":"object","description":"Attribute name -> desired value, both exactly as the firmware spells them.","additionalProperties":{"type":"string"}}},
 "required":["name","vendor","modelMatch","settings"]}
""").RootElement.Clone();

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var baselineService = context.Services.GetRequiredService<BiosBaselineService>();

        // A null existingId asks SaveAsync to create a baseline. A parsed id asks it to replace
        // that one.
        Guid? existingId = null;
        var idText = context.GetString("id");
        if (!string.IsNullOrEmpty(idText))
        {
            if (!Guid.TryParse(idText, out var parsed))
                throw new ModuleMcpToolException("id must be a baseline id (GUID).");
            existingId = parsed;
        }

        // Attribute names are compared ordinally, so "BootMode" and "bootmode" stay separate keys.
        // If the JSON repeats a property name, the indexer keeps the last value. A missing or
        // non-object settings argument leaves the dictionary empty, and it is still sent.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        if (context.Arguments.TryGetValue("settings", out var settingsElement)
            && settingsElement.ValueKind == JsonValueKind.Object)
        {
            // Non-string values are kept as their raw JSON text. For example, 5 becomes "5" and
            // true becomes "true", so they match the strings "5" and "true". A nested object is
            // kept as its JSON text.
            foreach (var property in settingsElement.EnumerateObject())
                settings[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()!
                    : property.Value.GetRawText();
        }

        // Only a JSON false disables the baseline. A missing enabled argument, the string "false",
        // or null all leave it enabled.
        var enabled = !context.Arguments.TryGetValue("enabled", out var enabledElement)
                      || enabledElement.ValueKind != JsonValueKind.False;

        // A missing name, vendor or modelMatch becomes an empty string, not null. Only description
        // may stay null, as the request record allows.
        var request = new BiosBaselineRequest(
            context.GetString("name") ?? "",
            context.GetString("description"),
            context.GetString("vendor") ?? "",
            context.GetString("modelMatch") ?? "",
            enabled,
            settings);

        // context.Username is passed as the acting user. NotFound is checked before Baseline, so
        // replacing an unknown id reports "Baseline not found." A null Baseline with no NotFound
        // is reported through BiosBaselineProblems.Explain.
        var result = await baselineService.SaveAsync(existingId, request, context.Username, ct);
        if (result.NotFound)
            throw new ModuleMcpToolException("Baseline not found.");
        return result.Baseline
               ?? throw new ModuleMcpToolException(BiosBaselineProblems.Explain(result.Problem));
    }
}

/// <summary>
/// Remove a baseline. Its agents fall back to NoBaseline, or to whichever other
/// baseline matches them - nothing is sent to any machine.
/// </summary>
public sealed class BiosBaselineDeleteTool : IModuleMcpTool
{
    public string Name => "bios_baseline_delete";
    public string Description => "Deletes a BIOS baseline and its desired values; its agents become NoBaseline (or " +
                                 "fall to the next matching baseline). Nothing is written to any machine. 'confirm' must be " +
                                 "the baseline's name exactly as stored.";
    public string RequiredPermission => "bios.baselines.manage";
    public bool IsDestructive => true;

    /// <summary>
    /// A missing or non-GUID id returns null, and so does a GUID with no stored baseline.
    /// </summary>
    public async Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // The required value is the baseline's name, so it has to be read for the
        // facade to demand it before showing anything.
        return Guid.TryParse(context.GetString("id"), out var id)
            ? (await context.Services.GetRequiredService<IBiosBaselineStore>().GetAsync(id, ct))?.Name
            : null;
    }

    public JsonElement InputSchema { get; } = JsonDocument.Parse(
        """{"type":"object","properties":{"id":{"type":"string","description":"The baseline id (GUID)."}},"required":["id"]}""").RootElement.Clone();

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // The id is parsed again here because the confirmation value comes from a separate call. A
        // bad id fails before any service is resolved.
        if (!Guid.TryParse(context.GetString("id"), out var id))
            throw new ModuleMcpToolException("id must be a baseline id (GUID).");
        // When DeleteAsync returns false, the tool reports the baseline as not found.
        if (!await context.Services.GetRequiredService<BiosBaselineService>()
                .DeleteAsync(id, context.Username, ct))
            throw new ModuleMcpToolException("Baseline not found.");
        // The response echoes the deleted GUID under Deleted.
        return new { Deleted = id };
    }
}

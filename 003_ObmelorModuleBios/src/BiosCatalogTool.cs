using System.Text.Json;

using Obmelor.Module.Abstractions;

using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bios;

/// <summary>
/// The models BIOS management understands, learned from what fleet agents report. With no
/// arguments it lists every (vendor, model) the server has seen: how many fleet agents share it,
/// how many distinct BIOS versions were observed and how many attributes it exposes. With a
/// vendor and/or model it returns that model's attribute catalog: the exact vendor attribute
/// names, their types, legal values, read-only / physical-presence flags, the vendor's friendly
/// displayName and factory defaultValue where exposed (Dell; null otherwise) and first / last
/// seen (a stale last seen means a firmware update dropped or renamed an attribute).
/// </summary>
public sealed class BiosCatalogTool : IModuleMcpTool
{
    public string Name => "bios_catalog";

    public string Description =>
        "Returns the BIOS model catalog learned from the fleet. With no arguments: every (vendor, model) " +
        "that has reported, with attribute count, agent count and BIOS versions seen. With vendor and/or " +
        "model: that model's attributes - the exact vendor attribute names, types, legal values, " +
        "read-only / physical-presence flags, the vendor's displayName and defaultValue where exposed " +
        "(Dell; null otherwise) and first/last seen (a stale last-seen means a firmware update dropped or " +
        "renamed it). Names are raw vendor attributes; the same idea is a different attribute on each " +
        "vendor. Read only.";

    public string RequiredPermission => BiosModule.ViewPermission;

    public bool IsDestructive => false;

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>
    /// Neither property is required: an empty object selects the model list, and either property
    /// alone selects a catalog.
    /// </summary>
    public JsonElement InputSchema { get; } = JsonDocument.Parse("""
        {"type":"object","properties":{
          "vendor":{"type":"string","description":"HP, Dell or Lenovo (case-insensitive)."},
          "model":{"type":"string","description":"The exact model string as the catalog lists it (case-insensitive)."}}}
        """).RootElement.Clone();

    /// <summary>
    /// Both lists are wrapped in a named property, so a caller can tell which shape came back from
    /// the property name alone.
    /// </summary>
    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var store = context.Services.GetRequiredService<IBiosStore>();
        var vendor = context.GetString("vendor");
        var model = context.GetString("model");
        // Whitespace-only arguments count as absent, so the tool returns the model list rather
        // than an empty catalog lookup.
        if (string.IsNullOrWhiteSpace(vendor) && string.IsNullOrWhiteSpace(model))
            return new { models = await store.GetModelsAsync(ct) };
        // Only one of vendor or model may be set here; the other is passed through as given,
        // possibly null or blank.
        return new
        {
            attributes = await store.GetCatalogAsync(vendor, model, ct)
        };
    }
}

/*
 * Exposes the shortcut policies to an AI client as four MCP tools: three read-only ones that
 * return the stored settings and policies, the policy resolved for one agent, and one agent's last
 * report, and one that creates or replaces an item. Each tool fetches its stores and services from
 * the context's service provider on every call instead of holding them. The two agent tools first
 * pass agentId through ShortcutsMcp.AgentAsync, so a malformed or unknown id becomes a tool error
 * before anything is read. Path visibility on reads and the FullPath flag on writes both come from
 * MayFullPathAsync, which checks the HTTP caller and not the tool's RequiredPermission.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Authorization;
using Obmelor.Shared.Shortcuts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Takes no arguments: its schema is an empty object, so a client sends {}.
/// </summary>
public sealed class ShortcutsPoliciesTool : IModuleMcpTool
{
    public JsonElement InputSchema { get; } = ShortcutsMcp.Schema("{\"type\":\"object\",\"properties\":{}}");
    public string Name => "shortcuts_policies";
    public string Description =>
        "Returns Obmelor's shortcut policies: the settings (enforcementEnabled - OFF means agents only report and change nothing - and leaseDays, how long an agent keeps managed shortcuts without hearing from the server), every policy with its items (os, kind, action, scope, location, name, target, icon) and the assignments ordered by priority. LOWER priority wins and the FIRST matching assignment decides. Read only.";
    public string RequiredPermission => "shortcuts.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var store = context.Services.GetRequiredService<IShortcutsPolicyStore>();
        var settings = await context.Services.GetRequiredService<IShortcutsSettingsStore>().GetAsync(ct);
        // The three reads are separate awaits, and the results go out as members of one anonymous
        // object, in whatever order the stores return them.
        return new { settings, policies = await store.GetPoliciesAsync(ct), assignments = await store.GetAssignmentsAsync(ct) };
    }
}

/// <summary>
/// Answers for one agent by asking the resolver for a one-element batch and indexing the result by
/// that same agent id.
/// </summary>
public sealed class ShortcutsEffectiveItemsTool : IModuleMcpTool
{
    public JsonElement InputSchema { get; } = ShortcutsMcp.Schema(ShortcutsMcp.AgentOnlySchema);
    public string Name => "shortcuts_effective_items";
    public string Description =>
        "Returns the shortcut policy this Obmelor server resolves for one agent (policy + the assignment that matched; both null = unmanaged) and the enabled items it sends the agent, each with its key \"{policyId}:{itemId}\" as the agent reports it. Read only.";
    public string RequiredPermission => "shortcuts.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = await ShortcutsMcp.AgentAsync(context, ct);
        var effective = (await context.Services.GetRequiredService<IShortcutsResolver>().ResolveManyAsync([agentId], ct))[agentId];
        var p = effective.Policy;
        // With no resolved policy, the null-conditional stops before SentItems, so policy and
        // items are both null. Only the policy's Id, Name and Revision are sent, not its whole
        // item list. Each sent item is paired with the key ShortcutKeys.Of builds from the policy
        // id and item id.
        return new
        {
            policy = p is null ? null : new { p.Id, p.Name, p.Revision },
            assignment = effective.Assignment,
            items = p?.SentItems().Select(i => new { key = ShortcutKeys.Of(p.Id, i.Id), item = i }).ToList(),
        };
    }
}

public sealed class ShortcutsAgentStateTool : IModuleMcpTool
{
    public JsonElement InputSchema { get; } = ShortcutsMcp.Schema(ShortcutsMcp.AgentOnlySchema);
    public string Name => "shortcuts_agent_state";
    public string Description =>
        "Returns what one agent last reported about its shortcuts (null = never reported): the policy id and revision it applied, its lease, and per item and profile the state (Applied, Absent, Skipped, Failed, Superseded; null = not reported yet), the path, and the agent's detail codes (\"; \"-separated, e.g. NoFolder, RemovedOwned). Paths are left out without shortcuts.fullpath. Read only.";
    public string RequiredPermission => "shortcuts.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = await ShortcutsMcp.AgentAsync(context, ct);
        var state = await context.Services.GetRequiredService<IShortcutsAgentStateStore>().GetAsync(agentId, ct);
        var rows = await context.Services.GetRequiredService<IShortcutsAgentView>().GetRowsAsync(agentId, ct);
        // Reuses the save tool's check, so outside an HTTP request this is false and every path is
        // blanked.
        bool fullPath = await ShortcutsItemSaveTool.MayFullPathAsync(context);
        // Without shortcuts.fullpath each row is copied with an empty Path and its other fields
        // kept. The record copy leaves the rows the view returned unchanged.
        return new { state, items = fullPath ? rows : rows.Select(r => r with { Path = "" }).ToList() };
    }
}

/// <summary>
/// Creates an item in a policy, or replaces one when itemId is given. The caller's
/// shortcuts.fullpath permission is read from the HTTP request the call came in on.
/// </summary>
public sealed class ShortcutsItemSaveTool : IModuleMcpTool
{
    public JsonElement InputSchema { get; } = ShortcutsMcp.Schema("""
        {"type":"object","properties":{
          "policyId":{"type":"integer","description":"The policy the item belongs to."},
          "itemId":{"type":"integer","description":"The item to replace; omit to create one."},
          "item":{"type":"object","description":"The item: os (Windows|Linux|MacOs), kind (Lnk|Url|Desktop|DesktopLink|Dock|Alias|Webloc), action (Create|Replace|Update|Delete), scope (AllUsers|EveryProfile|AtSignIn), location (Desktop|StartMenu|StartMenuPrograms|Startup|Favorites|ApplicationsMenu|Dock|FullPath), name, subFolder, fullPath, target, arguments, workingDirectory, comment, iconSha256, iconIndex, hotkey, runStyle, onlyIfTargetExists, removeWhenNotApplied, enabled, ordinal."}
        },"required":["policyId","item"]}
        """);
    public string Name => "shortcuts_item_save";
    public string Description =>
        "Creates a shortcut item in a policy, or replaces the item itemId. Agents targeted by the policy create, change or remove the shortcut on their next push. An icon must be uploaded first (POST api/shortcuts/icons) and is named by its SHA-256. A FullPath item needs shortcuts.fullpath. Returns the stored item.";
    public string RequiredPermission => "shortcuts.manage";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // policyId is checked before item, so a call missing both reports policyId.
        if (context.GetInt32("policyId") is not { } policyId)
        {
            throw new ModuleMcpToolException("policyId is required.");
        }
        ShortcutItemRequest? request = null;
        try
        {
            // An item that is absent, or is not a JSON object, leaves request null and ends at the
            // "item is required" error below. Only an object that fails to deserialize reaches the
            // JsonException branch.
            if (context.Arguments.TryGetValue("item", out var raw) && raw.ValueKind == JsonValueKind.Object)
            {
                request = raw.Deserialize<ShortcutItemRequest>(ShortcutsWire.Json);
            }
        }
        catch (JsonException ex)
        {
            throw new ModuleMcpToolException("item is not a valid shortcut item: " + ex.Message);
        }
        if (request is null)
        {
            throw new ModuleMcpToolException("item is required.");
        }
        var service = context.Services.GetRequiredService<IShortcutsService>();
        // Read once before the write and handed to the service. This method does not itself look
        // at the item's location.
        bool mayFullPath = await MayFullPathAsync(context);
        try
        {
            // A given itemId means an update of that item within policyId; without one a new item
            // is created. A null from either call, meaning the policy or item was not found,
            // becomes the error on the next line.
            var saved = context.GetInt32("itemId") is { } itemId
                ? await service.UpdateItemAsync(policyId, itemId, request, context.Username, mayFullPath, ct)
                : await service.CreateItemAsync(policyId, request, context.Username, mayFullPath, ct);
            return saved ?? throw new ModuleMcpToolException("No such shortcut policy or item.");
        }
        catch (ArgumentException ex)
        {
            // Argument errors are reworded through ShortcutsRules.Problem, while forbidden errors
            // keep their own message. Any other exception is not caught here.
            throw new ModuleMcpToolException(ShortcutsRules.Problem(ex));
        }
        catch (ShortcutsForbiddenException ex)
        {
            throw new ModuleMcpToolException(ex.Message);
        }
    }

    /// <summary>Whether the caller of this request holds shortcuts.fullpath; false outside an HTTP request.</summary>
    internal static async Task<bool> MayFullPathAsync(ModuleMcpToolContext context)
    {
        // Every step tolerates a missing piece. No accessor, no current HttpContext (a call
        // outside a request), or no authorization service all lead to false.
        var user = context.Services.GetService<IHttpContextAccessor>()?.HttpContext?.User;
        var authorization = context.Services.GetService<IAuthorizationService>();
        // AuthorizeAsync runs only for an authenticated user and only when the service exists. A
        // failed check yields false, not an exception.
        return user?.Identity?.IsAuthenticated == true && authorization is not null
            && (await authorization.AuthorizeAsync(user, PermissionPolicy.For(ShortcutsModule.FullPathPermission))).Succeeded;
    }
}

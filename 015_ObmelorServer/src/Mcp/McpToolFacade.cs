/*
 * Adapts every module tool registered with the host to MCP list and call requests. The constructor
 * builds the listed tool descriptions once, adding a required confirm argument to the schema of
 * each destructive tool. A call finds the tool by exact name, checks the caller against the tool's
 * permission policy, and opens a fresh service scope for that call. For a destructive tool it then
 * compares the confirm argument with the value the tool supplies. The result is returned as JSON
 * text, and a ModuleMcpToolException becomes an error result rather than a protocol failure.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Authorization;

namespace Obmelor.Server.Mcp;

/// <summary>
/// Serves every <see cref="IModuleMcpTool"/> over MCP. A call needs the tool's permission; a
/// destructive tool also needs the argument <c>confirm</c> equal to its confirmation value, and its
/// schema gains that argument. <see cref="ModuleMcpToolException"/> becomes a tool error. Each call
/// runs in a service scope of its own, with the signed-in user's name.
/// </summary>
public sealed class McpToolFacade
{
    /// <summary>The argument that confirms a destructive tool.</summary>
    public const string ConfirmArgument = "confirm";

    /// <summary>
    /// Web defaults give camelCase property names; the enum converter writes enum values as names
    /// rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions ResultJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IReadOnlyList<IModuleMcpTool> _tools;
    private readonly IReadOnlyList<Tool> _listed;
    private readonly IServiceScopeFactory _scopes;
    private readonly IAuthorizationService _authorization;

    public McpToolFacade(IEnumerable<IModuleMcpTool> tools, IServiceScopeFactory scopes, IAuthorizationService authorization)
    {
        _tools = tools.ToList();
        // Built once here, so the schemas are not rebuilt on every list request.
        _listed = _tools.Select(t => new Tool { Name = t.Name, Description = t.Description, InputSchema = SchemaOf(t) }).ToList();
        _scopes = scopes;
        _authorization = authorization;
    }

    /// <summary>
    /// ToList hands each caller a new list, so a caller cannot change _listed.
    /// </summary>
    public ValueTask<ListToolsResult> ListAsync(RequestContext<ListToolsRequestParams> request, CancellationToken ct) =>
        ValueTask.FromResult(new ListToolsResult { Tools = _listed.ToList() });

    public async ValueTask<CallToolResult> CallAsync(RequestContext<CallToolRequestParams> request, CancellationToken ct)
    {
        var name = request.Params?.Name;
        // Name matching is ordinal and case-sensitive; an unknown or missing name is a protocol
        // error, not a tool error.
        var tool = _tools.FirstOrDefault(t => t.Name == name)
            ?? throw new McpProtocolException($"Unknown tool '{name}'.", McpErrorCode.InvalidParams);
        var user = request.User;
        // The permission check comes before any scope is created or tool code runs. A caller with
        // no user is denied in the same way as one who fails the policy.
        if (user is null || !(await _authorization.AuthorizeAsync(user, PermissionPolicy.For(tool.RequiredPermission))).Succeeded)
            return Error($"Permission denied: '{tool.Name}' needs the permission '{tool.RequiredPermission}'.");

        await using var scope = _scopes.CreateAsyncScope();
        // The arguments are copied into a new dictionary, and a call with no arguments gets an
        // empty one, so the context never holds null.
        var arguments = request.Params!.Arguments is { } given
            ? new Dictionary<string, JsonElement>(given)
            : new Dictionary<string, JsonElement>();
        // The user's name, or an empty string when the identity has no name.
        var context = new ModuleMcpToolContext(scope.ServiceProvider, arguments, user.Identity?.Name ?? string.Empty);
        try
        {
            if (tool.IsDestructive)
            {
                // This runs inside the try block, so a ModuleMcpToolException raised while looking
                // up the target also becomes an error result.
                var expected = await tool.GetConfirmationValueAsync(context, ct);
                if (expected is null)
                    return Error($"'{tool.Name}' cannot run: there is nothing to confirm (its target was not found).");
                // Plain string equality: case and whitespace must match exactly.
                if (context.GetString(ConfirmArgument) != expected)
                    return Error($"'{tool.Name}' changes or reveals data: repeat the value its description names in '{ConfirmArgument}'.");
            }
            var result = await tool.ExecuteAsync(context, ct);
            return new CallToolResult { Content = [new TextContentBlock { Text = JsonSerializer.Serialize(result, ResultJson) }] };
        }
        catch (ModuleMcpToolException e)
        {
            // Only this exception type is caught; any other exception propagates to the MCP layer.
            return Error(e.Message);
        }
    }

    private static CallToolResult Error(string message) =>
        new() { IsError = true, Content = [new TextContentBlock { Text = message }] };

    private static JsonElement SchemaOf(IModuleMcpTool tool)
    {
        if (!tool.IsDestructive)
            return tool.InputSchema;
        // The schema is parsed into a mutable copy, so the tool's own InputSchema stays unchanged.
        var schema = JsonNode.Parse(tool.InputSchema.GetRawText())!.AsObject();
        // A missing properties entry, or one that is not an object, is replaced with a new object.
        // For example, {"type":"object"} gains properties holding confirm and a required array of
        // ["confirm"].
        if (schema["properties"] is not JsonObject properties)
            schema["properties"] = properties = new JsonObject();
        properties[ConfirmArgument] = new JsonObject
        {
            ["type"] = "string",
            ["description"] = "Confirms the call: the value the tool's description names, exactly."
        };
        if (schema["required"] is not JsonArray required)
            schema["required"] = required = new JsonArray();
        required.Add(ConfirmArgument);
        // Turned back into a JsonElement, the type that Tool.InputSchema takes.
        return JsonSerializer.SerializeToElement(schema);
    }
}

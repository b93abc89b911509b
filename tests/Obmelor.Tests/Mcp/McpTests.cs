using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Mcp;

/// <summary>
/// The MCP endpoint through the running server: JSON-RPC over HTTP to <c>/mcp</c> as a signed-in
/// user, on the Restart module's tools.
/// </summary>
public class McpTests : IClassFixture<McpTests.Factory>
{
    public sealed class Factory : ObmelorFactory;

    private readonly Factory _factory;

    public McpTests(Factory factory) => _factory = factory;

    [Fact]
    public async Task ToolsList_OffersTheRestartTools_WithTheirSchemas()
    {
        var client = await _factory.SignInAsync(UserRole.User);

        var tools = (await CallAsync(client, "tools/list", new { })).GetProperty("tools").EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!);

        Assert.Subset(tools.Keys.ToHashSet(), new HashSet<string> { "restart_policies", "restart_effective_policy", "restart_agent_state", "restart_pending_fleet" });
        Assert.Equal("agentId", tools["restart_agent_state"].GetProperty("inputSchema").GetProperty("required")[0].GetString());
    }

    [Fact]
    public async Task EachRestartTool_AnswersWithJson()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "mcp-host");
        var client = await _factory.SignInAsync(UserRole.User);

        foreach (var (tool, arguments) in new (string, object)[]
                 {
                     ("restart_policies", new { }),
                     ("restart_effective_policy", new { agentId = agent.Id }),
                     ("restart_agent_state", new { agentId = agent.Id }),
                     ("restart_pending_fleet", new { })
                 })
        {
            var result = await CallAsync(client, "tools/call", new { name = tool, arguments });
            Assert.False(result.TryGetProperty("isError", out var isError) && isError.GetBoolean(), $"{tool}: {Text(result)}");
            using var _ = JsonDocument.Parse(Text(result));
        }
    }

    [Fact]
    public async Task ToolException_IsReturnedAsAToolError()
    {
        var client = await _factory.SignInAsync(UserRole.User);

        var result = await CallAsync(client, "tools/call", new { name = "restart_agent_state", arguments = new { agentId = Guid.NewGuid() } });

        Assert.True(result.GetProperty("isError").GetBoolean());
        Assert.Equal("Agent not found.", Text(result));
    }

    [Fact]
    public async Task Call_WithoutTheToolsPermission_IsRefused_AndAnonymousCallersGet401()
    {
        var viewer = await _factory.SignInAsync(UserRole.Viewer);

        var result = await CallAsync(viewer, "tools/call", new { name = "restart_policies", arguments = new { } });

        Assert.True(result.GetProperty("isError").GetBoolean());
        Assert.Contains("restart.view", Text(result));
        var anonymous = await _factory.CreateAnonymousClient().SendAsync(Request("tools/list", new { }));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    internal static string Text(JsonElement result) => result.GetProperty("content")[0].GetProperty("text").GetString()!;

    private static HttpRequestMessage Request(string method, object parameters)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method, @params = parameters })
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        return request;
    }

    // The answer comes as a server-sent event whose data line is the JSON-RPC response.
    internal static async Task<JsonElement> CallAsync(HttpClient client, string method, object parameters)
    {
        var response = await client.SendAsync(Request(method, parameters));
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        var json = body.Split('\n').Where(l => l.StartsWith("data:")).Select(l => l["data:".Length..]).DefaultIfEmpty(body).First();
        return JsonDocument.Parse(json).RootElement.GetProperty("result").Clone();
    }
}

/*
 * Drives the BIOS tools through the server's MCP endpoint, on one in-process server shared by both
 * tests. In each test, a connected test agent has sent one report for a model name made unique to
 * that test. CallAsync posts one JSON-RPC tools/call and reads the answer from the first
 * server-sent data line, or from the whole body if there is none. It checks the result's isError
 * flag against what the test expects. Text takes the first content item's text, and Json parses
 * that text as the tool's JSON answer. The read test runs as a viewer and the write test as an
 * admin.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Bios;

/// <summary>The eight BIOS tools through the server's MCP endpoint, as a signed-in admin.</summary>
public class BiosMcpTests : IClassFixture<BiosMcpTests.Factory>
{
    /// <summary>
    /// IClassFixture shares one instance of this server and its database between both tests of the
    /// class.
    /// </summary>
    public sealed class Factory : ObmelorFactory;

    private readonly Factory _factory;

    public BiosMcpTests(Factory factory) => _factory = factory;

    [Fact]
    public async Task ReadTools_AnswerFromTheStoredReports()
    {
        // A random eight-character suffix keeps this test's catalog model apart from those of
        // other tests on the shared server.
        var model = "ZBook " + Guid.NewGuid().ToString("N")[..8];
        await using var agent = await _factory.ConnectAgentAsync(hostname: "mcp-read");
        await agent.SendAsync(BiosServerTests.Report(model, secureBoot: "Disable"));
        var client = await _factory.SignInAsync(UserRole.Viewer);

        var settings = await CallAsync(client, "bios_agent_settings", new { agentId = agent.Id });
        // Once the agent's report is stored, the settings tool reports it as Supported.
        Assert.Equal("Supported", Json(settings).GetProperty("status").GetString());
        var catalog = Json(await CallAsync(client, "bios_catalog", new { vendor = "HP", model }));
        // The report from BiosServerTests.Report lists three settings, so the catalog for this
        // model holds three attributes.
        Assert.Equal(3, catalog.GetProperty("attributes").GetArrayLength());
        // Called without a model, the catalog tool lists the models instead, and this model is
        // among them.
        Assert.Contains(Json(await CallAsync(client, "bios_catalog", new { })).GetProperty("models").EnumerateArray(),
            m => m.GetProperty("model").GetString() == model);
        Assert.Equal(JsonValueKind.Array, Json(await CallAsync(client, "bios_baselines", new { })).GetProperty("baselines").ValueKind);
        // No baseline was saved for this model, so compliance is NoBaseline. The write test saves
        // baselines only for its own model.
        Assert.Equal("NoBaseline", Json(await CallAsync(client, "bios_compliance", new { agentId = agent.Id })).GetProperty("state").GetString());
        // An unknown agent comes back as a tool error with this message as its text, not as an
        // HTTP failure.
        Assert.Equal("Agent not found.", Text(await CallAsync(client, "bios_agent_settings", new { agentId = Guid.NewGuid() }, isError: true)));
    }

    [Fact]
    public async Task WriteTools_SaveAndDeleteBaselines_AndDestructiveOnesNeedTheirConfirm()
    {
        var model = "ZBook " + Guid.NewGuid().ToString("N")[..8];
        await using var agent = await _factory.ConnectAgentAsync(hostname: "mcp-write");
        await agent.SendAsync(BiosServerTests.Report(model, secureBoot: "Disable"));
        var client = await _factory.SignInAsync(UserRole.Admin);

        // The saved baseline's name carries the unique model, so the case-sensitive delete confirm
        // below can be built from it.
        var saved = Json(await CallAsync(client, "bios_baseline_save",
            new { name = "Mcp " + model, vendor = "HP", modelMatch = model, settings = new Dictionary<string, string> { ["Secure Boot"] = "Enable" } }));
        var id = saved.GetProperty("id").GetString();
        // Secure Boot only accepts the values listed in the report, so a value outside them is
        // refused with a tool error.
        Assert.Contains("not one the firmware accepts", Text(await CallAsync(client, "bios_baseline_save",
            new { name = "Bad " + model, vendor = "HP", modelMatch = model, settings = new Dictionary<string, string> { ["Secure Boot"] = "On" } }, isError: true)));
        // The agent reported Disable while the saved baseline wants Enable, so the agent is
        // drifted.
        Assert.Equal("Drifted", Json(await CallAsync(client, "bios_compliance", new { agentId = agent.Id })).GetProperty("state").GetString());

        // Destructive tools run only with the value their description names in 'confirm'.
        Assert.Contains("confirm", Text(await CallAsync(client, "bios_remediate", new { agentId = agent.Id }, isError: true)));
        // For remediation and password changes, the confirm value is the agent's hostname. With
        // it, the call passes the confirm check and stops at the licence.
        Assert.Equal("NotLicensed", Json(await CallAsync(client, "bios_remediate", new { agentId = agent.Id, confirm = "mcp-write" })).GetProperty("outcome").GetString());
        Assert.Contains("confirm", Text(await CallAsync(client, "bios_password", new { agentId = agent.Id, mode = "Remove", confirm = "other-host" }, isError: true)));
        Assert.Equal("NotLicensed", Json(await CallAsync(client, "bios_password", new { agentId = agent.Id, mode = "Remove", confirm = "mcp-write" })).GetProperty("outcome").GetString());
        // The delete confirm must be the baseline name exactly; a lower-cased first letter is
        // refused.
        Assert.Contains("confirm", Text(await CallAsync(client, "bios_baseline_delete", new { id, confirm = "mcp " + model }, isError: true)));
        Assert.Equal(id, Json(await CallAsync(client, "bios_baseline_delete", new { id, confirm = "Mcp " + model })).GetProperty("deleted").GetString());
        // None of these calls sent anything to the agent's bios module.
        Assert.Empty(agent.Received.Where(m => m.ModuleId == "bios"));
    }

    private static JsonElement Json(JsonElement result) => JsonDocument.Parse(Text(result)).RootElement.Clone();

    private static string Text(JsonElement result) => result.GetProperty("content")[0].GetProperty("text").GetString()!;

    /// <summary>One <c>tools/call</c>; the answer comes as a server-sent event carrying the JSON-RPC response.</summary>
    private static async Task<JsonElement> CallAsync(HttpClient client, string tool, object arguments, bool isError = false)
    {
        // The JSON-RPC id is fixed at 1, because each call is a single request with a single
        // response.
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } })
        };
        // Both media types go in Accept, so the endpoint may answer with either an event stream or
        // plain JSON, and CallAsync handles both.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        // Takes the payload after the first data: prefix of an event stream. A plain JSON body has
        // no such line and is parsed as it is.
        var json = body.Split('\n').Where(l => l.StartsWith("data:")).Select(l => l["data:".Length..]).DefaultIfEmpty(body).First();
        var result = JsonDocument.Parse(json).RootElement.GetProperty("result").Clone();
        // A refused tool call still answers with HTTP success and sets isError true in the result,
        // so this check is what tells success from refusal.
        Assert.Equal(isError, result.TryGetProperty("isError", out var error) && error.GetBoolean());
        return result;
    }
}

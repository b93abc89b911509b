/*
 * Exercises the Power module through the test server: prerendered pages, bUnit renders of the
 * editor and the assignment form, the agents list filter, and the MCP tools. ManagedAgentAsync
 * sets up most tests. An admin creates a policy with LidClose at 1 on both AC and DC, assigns it
 * to a freshly connected agent, and has that agent report DC at 0, so it shows as drifting. The
 * helper returns the agent still connected, and each caller disposes it with await using. The
 * double-click test holds the permission check with HeldAuthorization, then reads the policy store
 * from the same scope to count what was created.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Power;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Mcp;
using Obmelor.Tests.Server;
using Obmelor.Tests.Ui;

namespace Obmelor.Tests.Power;

/// <summary>
/// The Power pages as the running server prerenders them for a signed-in user, and the Power tools
/// over the MCP endpoint.
/// </summary>
public class PowerUiTests : IClassFixture<PowerUiTests.Factory>
{
    /// <summary>
    /// Declared empty so that this class has a fixture type of its own; it adds nothing to
    /// ObmelorFactory.
    /// </summary>
    public sealed class Factory : ObmelorFactory;

    private readonly Factory _factory;

    public PowerUiTests(Factory factory) => _factory = factory;

    /// <summary>A policy managing the lid, assigned to a new agent that reports its battery side off target.</summary>
    private async Task<(HttpClient Admin, TestAgent Agent, long PolicyId)> ManagedAgentAsync(string hostname)
    {
        var admin = await _factory.SignInAsync(UserRole.Admin);
        var agent = await _factory.ConnectAgentAsync(hostname: hostname);
        // LidClose is the only setting the policy sets; the PowerAgentTests helpers make the HTTP
        // calls with the admin client.
        var policyId = await PowerAgentTests.CreatePolicyAsync(admin, "Lid " + hostname,
            new Dictionary<string, object> { ["LidClose"] = new { ac = 1, dc = 1 } });
        // The assignment targets a single agent, with the agent's id as its key.
        await PowerAgentTests.AssignAsync(admin, policyId, "Agent", agent.Id.ToString());
        // DC is reported as 0 against the policy's 1, which makes the agent show Drift in the
        // later assertions.
        await PowerAgentTests.SendAsync(agent, "status.result", new
        {
            hasBattery = true,
            settings = new[] { new { key = "LidClose", ac = 1, dc = 0, availability = "Available" } },
            error = ""
        });
        // The agent is handed back undisposed, and the caller owns its connection.
        return (admin, agent, policyId);
    }

    [Fact]
    public async Task PoliciesPage_Editor_Card_AndAgentTab_Render()
    {
        var (admin, agent, policyId) = await ManagedAgentAsync("ui-power");
        // The discard binding exists only so the agent is disposed when the test ends.
        await using var _ = agent;

        var policies = await admin.GetStringAsync("/policies");
        Assert.Contains("href=\"policies/power\"", policies);
        Assert.Contains("data-testid=\"power-policies-summary\"", policies);

        var page = await admin.GetStringAsync("/policies/power");
        // The policy row carries the policy id, and the assignment shows the hostname as a table
        // cell.
        Assert.Contains($"data-testid=\"power-policy-row\" data-policy=\"{policyId}\"", page);
        Assert.Contains("<td>ui-power</td>", page);
        Assert.Contains("data-testid=\"power-assignment-form\"", page);

        var editor = await admin.GetStringAsync($"/policies/power/editor/{policyId}");
        Assert.Contains("value=\"Lid ui-power\"", editor);
        // LidClose is marked as managed in the editor because it is the one setting the policy
        // sets.
        Assert.Contains("data-setting=\"LidClose\" data-managed=\"true\"", editor);
        var blank = await admin.GetStringAsync("/policies/power/new");
        Assert.Contains("data-testid=\"power-grid\"", blank);
        // The new-policy page renders its grid with no onchange attribute in the prerendered
        // markup.
        Assert.DoesNotContain("onchange=", blank);

        var tab = await admin.GetStringAsync($"/agents/{agent.Id}?tab=power");
        Assert.Contains("data-testid=\"power-agent-policy\">Lid ui-power</div>", tab);
        // Drift comes from the DC value that ManagedAgentAsync reported.
        Assert.Contains("data-testid=\"power-agent-drift\" data-state=\"Drift\">Drift</td>", tab);
    }

    [Fact]
    public async Task EditorAndAssignmentForm_ClickedTwiceDuringThePermissionCheck_CreateOnce()
    {
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = new BunitContext();
        // The context resolves from the same scope as the store read below, so whatever the clicks
        // create is visible to the assertions.
        var authorization = HeldAuthorization.AddTo(context, scope.ServiceProvider, UserRole.Admin);
        var name = "Twice " + Guid.NewGuid().ToString("N")[..8];

        var editor = context.Render<PowerPolicyEditorPage>();
        // A unique name lets Assert.Single count only this test's policies on the shared server.
        editor.WaitForElement("[data-testid=power-policy-name]").Input(name);
        await authorization.ClickTwiceAsync(() => editor.Find("[data-testid=power-policy-save]").ClickAsync(new()));

        var store = scope.ServiceProvider.GetRequiredService<IPowerPolicyStore>();
        // A single policy of that name shows the second click created nothing, and the editor
        // shows no error.
        var policy = Assert.Single(await store.GetPoliciesAsync(CancellationToken.None), p => p.Name == name);
        Assert.Empty(editor.FindAll("[data-testid=power-policy-error]"));

        // A fresh agent id as the target key makes the assignment count belong to this double
        // click alone.
        var agentId = Guid.NewGuid().ToString();
        var tab = context.Render<PowerSettingsTab>();
        // The new policy is chosen in the select by its id.
        tab.WaitForElement("[data-testid=power-assignment-policy]").Change(policy.Id.ToString());
        tab.Find("[data-testid=power-assignment-target]").Input(agentId);
        await authorization.ClickTwiceAsync(() => tab.Find("[data-testid=power-assignment-add]").ClickAsync(new()));
        Assert.Single(await store.GetAssignmentsAsync(CancellationToken.None), a => a.TargetKey == agentId);
    }

    [Fact]
    public async Task AgentsPage_FiltersOnThePowerDriftState()
    {
        var (admin, agent, _) = await ManagedAgentAsync("drift-power");
        await using var _ = agent;

        // The field query filters agents on the Power module's DriftState: Drift lists the host
        // and InSync does not.
        Assert.Contains("drift-power", await admin.GetStringAsync("/agents?field=Module.power.DriftState&value=Drift"));
        Assert.DoesNotContain("drift-power", await admin.GetStringAsync("/agents?field=Module.power.DriftState&value=InSync"));
    }

    [Fact]
    public async Task PowerPages_OfferNoManagement_ToAnOperator()
    {
        // An operator sees the settings tab on the Power page but no new-policy control, and the
        // new-policy page shows a no-permission notice.
        var operatorClient = await _factory.SignInAsync(UserRole.Operator);

        var page = await operatorClient.GetStringAsync("/policies/power");
        Assert.Contains("data-testid=\"power-settings-tab\"", page);
        Assert.DoesNotContain("power-policy-new", page);
        Assert.Contains("data-testid=\"power-no-permission\"", await operatorClient.GetStringAsync("/policies/power/new"));
    }

    [Fact]
    public async Task EachTool_AnswersOverMcp_AndTheApplyIsRefusedWithoutTheHostnameAsConfirm()
    {
        var (admin, agent, _) = await ManagedAgentAsync("mcp-power");
        await using var __ = agent;

        // Both read tools answer with the policy named after the hostname, once for the list and
        // once for the agent's effective policy.
        foreach (var (tool, arguments) in new (string, object)[]
                 {
                     ("power_policies", new { }),
                     ("power_effective_policy", new { agentId = agent.Id }),
                 })
        {
            Assert.Contains("\"name\":\"Lid mcp-power\"", McpTests.Text(await McpTests.CallAsync(admin, "tools/call", new { name = tool, arguments })));
        }

        var reported = await McpTests.CallAsync(admin, "tools/call", new { name = "power_reported_state", arguments = new { agentId = agent.Id } });
        // The reported state is Drift, from the mismatched DC value.
        Assert.Contains("\"state\":\"Drift\"", McpTests.Text(reported));
        var applied = await McpTests.CallAsync(admin, "tools/call", new { name = "power_apply", arguments = new { agentId = agent.Id, confirm = "mcp-power" } });
        // With the hostname as confirm the call gets past the check and answers NotLicensed.
        Assert.Contains("NotLicensed", McpTests.Text(applied));

        // The agent id instead of the hostname as confirm gives an error result.
        var unconfirmed = await McpTests.CallAsync(admin, "tools/call", new { name = "power_apply", arguments = new { agentId = agent.Id, confirm = agent.Id } });
        Assert.True(unconfirmed.GetProperty("isError").GetBoolean());
        var operatorClient = await _factory.SignInAsync(UserRole.Operator);
        // An operator gets an error result even with the right confirm.
        var refused = await McpTests.CallAsync(operatorClient, "tools/call", new { name = "power_apply", arguments = new { agentId = agent.Id, confirm = "mcp-power" } });
        Assert.True(refused.GetProperty("isError").GetBoolean());
        // None of the apply calls put a power message on the agent's connection.
        Assert.DoesNotContain(agent.Received, m => m.ModuleId == "power");
    }
}

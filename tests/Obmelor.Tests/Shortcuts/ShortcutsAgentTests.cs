using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Shortcuts;
using Obmelor.Shared.Shortcuts;
using Obmelor.Tests.Server;
using static Obmelor.Tests.Shortcuts.ShortcutsFactory;

namespace Obmelor.Tests.Shortcuts;

public class ShortcutsAgentTests : IClassFixture<ShortcutsFactory>
{
    private readonly ShortcutsFactory _factory;

    public ShortcutsAgentTests(ShortcutsFactory factory) => _factory = factory;

    [Fact]
    public async Task EffectiveSet_FirstAssignmentByPriorityWins_DisabledPolicyPassedOver()
    {
        var admin = await _factory.SignInAsync("admin");
        await using var agent = await _factory.ConnectAgentAsync(hostname: "lab-07", tags: ["lab"]);
        var byTag = await _factory.CreatePolicyAsync(admin);
        var byAgent = await _factory.CreatePolicyAsync(admin);
        await AssignAsync(admin, byTag.Id, ShortcutTargetKind.Tag, "lab");
        var direct = await AssignAsync(admin, byAgent.Id, ShortcutTargetKind.Agent, agent.Id.ToString());
        Assert.Equal(byTag.Id, (await ResolveAsync(agent.Id)).Policy?.Id);

        var order = (await OkAsync<List<ShortcutAssignment>>(admin, HttpMethod.Get, "api/shortcuts/assignments")).Select(a => a.Id).ToList();
        order.Remove(direct.Id);
        order.Insert(0, direct.Id);
        await OkAsync<List<ShortcutAssignment>>(admin, HttpMethod.Post, "api/shortcuts/assignments/reorder", new ShortcutReorderRequest(order));
        var effective = await ResolveAsync(agent.Id);
        Assert.Equal((byAgent.Id, direct.Id), (effective.Policy?.Id, effective.Assignment?.Id));

        await OkAsync<ShortcutPolicyRecord>(admin, HttpMethod.Put, $"api/shortcuts/policies/{byAgent.Id}", new ShortcutPolicyRequest { Name = byAgent.Name, Enabled = false });
        Assert.Equal(byTag.Id, (await ResolveAsync(agent.Id)).Policy?.Id);
        Assert.Null((await ResolveAsync(Guid.NewGuid())).Policy);
    }

    [Fact]
    public async Task Connect_WhileNotLicensed_DeliversNothing_PayloadIsBuiltBehindTheCheck()
    {
        var admin = await _factory.SignInAsync("admin");
        var agentId = Guid.NewGuid();
        var policy = await _factory.CreatePolicyAsync(admin);
        var shown = await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("Shown"));
        await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("Off") with { Enabled = false });
        await AssignAsync(admin, policy.Id, ShortcutTargetKind.Agent, agentId.ToString());

        await using var agent = await _factory.ConnectAgentAsync(agentId);
        // A round trip: the hub handles this call only after the connect handlers have run.
        await agent.SendAsync(new ModuleMessage("other", "ping", "1", "{}"));
        Assert.DoesNotContain(agent.Received, m => m.ModuleId == "shortcuts");
        using var scope = _factory.Services.CreateScope();
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<IShortcutsPusher>().PushAsync([agentId], force: true, default));
        Assert.Equal(409, (await SendAsync<bool>(admin, HttpMethod.Post, $"api/shortcuts/agents/{agentId}/status")).Status);

        var settings = await scope.ServiceProvider.GetRequiredService<IShortcutsSettingsStore>().GetAsync(default);
        var icon = new ShortcutsPolicyIcon(new string('a', 64), ShortcutIconFormat.Ico, Ico());
        var now = DateTimeOffset.Now;
        var wire = ShortcutsPusher.ToWire(await ResolveAsync(agentId), settings, [icon], now);
        var stored = (await scope.ServiceProvider.GetRequiredService<IShortcutsPolicyStore>().GetPolicyAsync(policy.Id, default))!;
        Assert.Equal((policy.Id, stored.Revision, settings.EnforcementEnabled, now.AddDays(settings.LeaseDays)),
            (wire.PolicyId, wire.Revision, wire.EnforcementEnabled, wire.LeaseUntil));
        Assert.Equal([$"{policy.Id}:{shown.Id}"], wire.Items.Select(i => i.Key));
        Assert.Equal([icon], wire.Icons);
        Assert.Empty(ShortcutsPusher.ToWire(ShortcutsEffectivePolicy.Unmanaged, settings, [], now).Items);
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task StateReport_OverTheHub_IsStoredAndShownByTheViewTheToolAndTheFilter(string engine)
    {
        await using var factory = new ShortcutsFactory.OnEngine(engine);
        var admin = await factory.SignInAsync("admin");
        var policy = await factory.CreatePolicyAsync(admin, "Office");
        var applied = await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("Word"));
        var failed = await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("Excel"));
        await using var agent = await factory.ConnectAgentAsync();
        await AssignAsync(admin, policy.Id, ShortcutTargetKind.Agent, agent.Id.ToString());

        await agent.SendAsync(State(new ShortcutsStateReport
        {
            PolicyId = policy.Id, AppliedRevision = 3, LeaseUntil = DateTimeOffset.Now.AddDays(14),
            Items =
            [
                new() { ItemKey = ShortcutKeys.Of(policy.Id, applied.Id), State = ShortcutItemState.Applied, Path = @"C:\Users\Public\Desktop\Word.lnk" },
                new() { ItemKey = ShortcutKeys.Of(policy.Id, failed.Id), State = ShortcutItemState.Failed, Detail = "NoFolder" },
                new() { ItemKey = "999:1", State = ShortcutItemState.Applied },
            ],
        }));
        var rows = await OkAsync<List<ShortcutAgentRow>>(admin, HttpMethod.Get, $"api/shortcuts/agents/{agent.Id}/items");
        Assert.Equal([("Word", ShortcutItemState.Applied, @"C:\Users\Public\Desktop\Word.lnk", ""), ("Excel", ShortcutItemState.Failed, "", "NoFolder")],
            rows.Select(r => (r.ItemName, r.State, r.Path, r.Detail)));

        using var scope = factory.Services.CreateScope();
        var answer = Json(await Tool(factory, "shortcuts_agent_state").ExecuteAsync(Context(scope, $"{{\"agentId\":\"{agent.Id}\"}}"), default));
        Assert.Equal((policy.Id, 3), (answer.GetProperty("state").GetProperty("policyId").GetInt64(), answer.GetProperty("state").GetProperty("appliedRevision").GetInt32()));
        // Outside an HTTP request nobody holds shortcuts.fullpath, so the tool leaves the paths out.
        Assert.All(answer.GetProperty("items").EnumerateArray(), i => Assert.Equal("", i.GetProperty("path").GetString()));
        var filter = scope.ServiceProvider.GetServices<IAgentFilterFieldProvider>().Single(p => p.ModuleId == "shortcuts");
        Assert.Equal("true", (await filter.GetValuesAsync("Failed", [agent.Id], default))[agent.Id]);
        Assert.Equal("Office", (await filter.GetValuesAsync("Policy", [agent.Id], default))[agent.Id]);

        // A malformed report is ignored; a new report replaces the item states.
        await agent.SendAsync(new ModuleMessage("shortcuts", "state", "2", "{not json"));
        await agent.SendAsync(State(new ShortcutsStateReport { PolicyId = policy.Id, AppliedRevision = 3, Items = [new() { ItemKey = ShortcutKeys.Of(policy.Id, applied.Id), State = ShortcutItemState.Absent }] }));
        rows = await OkAsync<List<ShortcutAgentRow>>(admin, HttpMethod.Get, $"api/shortcuts/agents/{agent.Id}/items");
        Assert.Equal([ShortcutItemState.Absent, null], rows.Select(r => r.State));
        Assert.Equal("false", (await filter.GetValuesAsync("Failed", [agent.Id], default))[agent.Id]);
    }

    [Fact]
    public async Task RefreshLeasesAction_WhileNotLicensed_ReachesNoAgent()
    {
        var admin = await _factory.SignInAsync("admin");
        await using var agent = await _factory.ConnectAgentAsync();
        await AssignAsync(admin, (await _factory.CreatePolicyAsync(admin)).Id, ShortcutTargetKind.Agent, agent.Id.ToString());
        using var scope = _factory.Services.CreateScope();
        var action = scope.ServiceProvider.GetServices<ISchedulableAction>().Single(a => a.ActionType == "shortcuts.refresh-leases");

        Assert.Equal("shortcuts.manage", action.RequiredPermission);
        Assert.Equal(0, (await action.ExecuteAsync(new SchedulableActionContext("refresh"), default)).AffectedCount);
        await agent.SendAsync(new ModuleMessage("other", "ping", "1", "{}"));
        Assert.DoesNotContain(agent.Received, m => m.ModuleId == "shortcuts");
    }

    [Fact]
    public async Task McpTools_ListPolicies_ResolveAnAgent_SaveAnItem()
    {
        var admin = await _factory.SignInAsync("admin");
        var policy = await _factory.CreatePolicyAsync(admin, "Mcp policy");
        await using var agent = await _factory.ConnectAgentAsync();
        await AssignAsync(admin, policy.Id, ShortcutTargetKind.Agent, agent.Id.ToString());
        using var scope = _factory.Services.CreateScope();

        var save = Tool(_factory, "shortcuts_item_save");
        var item = JsonSerializer.Serialize(LinuxItem("Terminal"), ShortcutsWire.Json);
        var saved = Assert.IsType<ShortcutItemRecord>(await save.ExecuteAsync(Context(scope, $"{{\"policyId\":{policy.Id},\"item\":{item}}}"), default));
        Assert.Equal(("Terminal", ShortcutKind.Desktop), (saved.Name, saved.Kind));
        var fullPath = JsonSerializer.Serialize(LinuxItem() with { Location = ShortcutLocation.FullPath, FullPath = "/opt/app.desktop" }, ShortcutsWire.Json);
        var refused = await Assert.ThrowsAsync<ModuleMcpToolException>(() => save.ExecuteAsync(Context(scope, $"{{\"policyId\":{policy.Id},\"item\":{fullPath}}}"), default));
        Assert.Equal("Items with a full path need the shortcuts.fullpath permission.", refused.Message);

        var effective = Json(await Tool(_factory, "shortcuts_effective_items").ExecuteAsync(Context(scope, $"{{\"agentId\":\"{agent.Id}\"}}"), default));
        Assert.Equal(ShortcutKeys.Of(policy.Id, saved.Id), effective.GetProperty("items")[0].GetProperty("key").GetString());
        await Assert.ThrowsAsync<ModuleMcpToolException>(() => Tool(_factory, "shortcuts_effective_items").ExecuteAsync(Context(scope, $"{{\"agentId\":\"{Guid.NewGuid()}\"}}"), default));

        var listed = Json(await Tool(_factory, "shortcuts_policies").ExecuteAsync(Context(scope, "{}"), default));
        Assert.Contains(listed.GetProperty("policies").EnumerateArray(), p => p.GetProperty("name").GetString() == "Mcp policy");
        Assert.True(listed.GetProperty("assignments").GetArrayLength() > 0);
    }

    private static ModuleMessage State(ShortcutsStateReport report) =>
        new("shortcuts", "state", Guid.NewGuid().ToString(), JsonSerializer.Serialize(report, ShortcutsWire.Json));

    private static Task<ShortcutAssignment> AssignAsync(HttpClient admin, long policyId, ShortcutTargetKind kind, string key) =>
        OkAsync<ShortcutAssignment>(admin, HttpMethod.Post, "api/shortcuts/assignments", new ShortcutAssignmentRequest(policyId, kind, key));

    private async Task<ShortcutsEffectivePolicy> ResolveAsync(Guid agentId)
    {
        using var scope = _factory.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<IShortcutsResolver>().ResolveManyAsync([agentId], default))[agentId];
    }

    private static IModuleMcpTool Tool(ObmelorFactory factory, string name) =>
        factory.Services.GetServices<IModuleMcpTool>().Single(t => t.Name == name);

    private static ModuleMcpToolContext Context(IServiceScope scope, string arguments) =>
        new(scope.ServiceProvider, JsonDocument.Parse(arguments).RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone()), "admin");

    /// <summary>A tool's answer as the MCP facade would send it.</summary>
    private static JsonElement Json(object? answer) => JsonSerializer.SerializeToElement(answer, JsonSerializerOptions.Web);
}

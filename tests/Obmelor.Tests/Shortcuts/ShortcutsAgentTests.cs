/*
 * Tests the agent-facing side of shortcuts: resolving an agent's effective policy from ordered
 * assignments, checking that nothing reaches agents while the module is not licensed, storing
 * state reports sent over the hub and showing them through the API, an MCP tool and the agent
 * filter, and answering MCP tools according to the caller's permissions. Effective policies are
 * read through IShortcutsResolver in a new scope per call. Most tests share one ShortcutsFactory
 * fixture; the engine theory builds its own factory per engine.
 */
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
        // The lab tag lets the tag assignment below match this agent alongside the direct one.
        await using var agent = await _factory.ConnectAgentAsync(hostname: "lab-07", tags: ["lab"]);
        var byTag = await _factory.CreatePolicyAsync(admin);
        var byAgent = await _factory.CreatePolicyAsync(admin);
        await AssignAsync(admin, byTag.Id, ShortcutTargetKind.Tag, "lab");
        var direct = await AssignAsync(admin, byAgent.Id, ShortcutTargetKind.Agent, agent.Id.ToString());
        // Both assignments match; the tag one was created first and so has the lower priority
        // number, and it wins.
        Assert.Equal(byTag.Id, (await ResolveAsync(agent.Id)).Policy?.Id);

        // Moving the direct assignment to the front and reordering makes it priority 1, so it now
        // wins.
        var order = (await OkAsync<List<ShortcutAssignment>>(admin, HttpMethod.Get, "api/shortcuts/assignments")).Select(a => a.Id).ToList();
        order.Remove(direct.Id);
        order.Insert(0, direct.Id);
        await OkAsync<List<ShortcutAssignment>>(admin, HttpMethod.Post, "api/shortcuts/assignments/reorder", new ShortcutReorderRequest(order));
        var effective = await ResolveAsync(agent.Id);
        Assert.Equal((byAgent.Id, direct.Id), (effective.Policy?.Id, effective.Assignment?.Id));

        // Disabling the winning policy makes resolution fall through to the next matching
        // assignment, not to nothing.
        await OkAsync<ShortcutPolicyRecord>(admin, HttpMethod.Put, $"api/shortcuts/policies/{byAgent.Id}", new ShortcutPolicyRequest { Name = byAgent.Name, Enabled = false });
        Assert.Equal(byTag.Id, (await ResolveAsync(agent.Id)).Policy?.Id);
        // An agent with no assignment at all resolves to a null policy.
        Assert.Null((await ResolveAsync(Guid.NewGuid())).Policy);
    }

    [Fact]
    public async Task Connect_WhileNotLicensed_DeliversNothing_PayloadIsBuiltBehindTheCheck()
    {
        var admin = await _factory.SignInAsync("admin");
        var agentId = Guid.NewGuid();
        var policy = await _factory.CreatePolicyAsync(admin);
        var shown = await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("Shown"));
        // The disabled item is there so the payload check below can show it is left out.
        await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("Off") with { Enabled = false });
        await AssignAsync(admin, policy.Id, ShortcutTargetKind.Agent, agentId.ToString());

        await using var agent = await _factory.ConnectAgentAsync(agentId);
        // A round trip: the hub handles this call only after the connect handlers have run.
        await agent.SendAsync(new ModuleMessage("other", "ping", "1", "{}"));
        // Nothing from the shortcuts module arrived after the connect handlers ran.
        Assert.DoesNotContain(agent.Received, m => m.ModuleId == "shortcuts");
        using var scope = _factory.Services.CreateScope();
        // A forced push reaches 0 agents, and asking an agent for its status answers 409.
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<IShortcutsPusher>().PushAsync([agentId], force: true, default));
        Assert.Equal(409, (await SendAsync<bool>(admin, HttpMethod.Post, $"api/shortcuts/agents/{agentId}/status")).Status);

        var settings = await scope.ServiceProvider.GetRequiredService<IShortcutsSettingsStore>().GetAsync(default);
        // With delivery blocked, the payload builder is called directly with a made-up icon whose
        // hash is 64 characters.
        var icon = new ShortcutsPolicyIcon(new string('a', 64), ShortcutIconFormat.Ico, Ico());
        var now = DateTimeOffset.Now;
        var wire = ShortcutsPusher.ToWire(await ResolveAsync(agentId), settings, [icon], now);
        var stored = (await scope.ServiceProvider.GetRequiredService<IShortcutsPolicyStore>().GetPolicyAsync(policy.Id, default))!;
        // LeaseUntil is the given time plus the stored LeaseDays, and the revision is the one read
        // back from the store.
        Assert.Equal((policy.Id, stored.Revision, settings.EnforcementEnabled, now.AddDays(settings.LeaseDays)),
            (wire.PolicyId, wire.Revision, wire.EnforcementEnabled, wire.LeaseUntil));
        // Only the enabled item appears, keyed as policy id, colon, item id.
        Assert.Equal([$"{policy.Id}:{shown.Id}"], wire.Items.Select(i => i.Key));
        Assert.Equal([icon], wire.Icons);
        // The unmanaged effective policy yields a payload with no items.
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

        // Three reported items: one applied, one failed, and one whose key matches no item, which
        // the rows below leave out.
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
        // One row per item of the policy in creation order; a missing path or detail reads back as
        // an empty string.
        Assert.Equal([("Word", ShortcutItemState.Applied, @"C:\Users\Public\Desktop\Word.lnk", ""), ("Excel", ShortcutItemState.Failed, "", "NoFolder")],
            rows.Select(r => (r.ItemName, r.State, r.Path, r.Detail)));

        // The MCP tool returns the stored report's policy id and applied revision.
        var (text, _) = await McpAsync(admin, "shortcuts_agent_state", new { agentId = agent.Id });
        var state = JsonDocument.Parse(text).RootElement.GetProperty("state");
        Assert.Equal((policy.Id, 3), (state.GetProperty("policyId").GetInt64(), state.GetProperty("appliedRevision").GetInt32()));
        using var scope = factory.Services.CreateScope();
        var filter = scope.ServiceProvider.GetServices<IAgentFilterFieldProvider>().Single(p => p.ModuleId == "shortcuts");
        // Filter values are strings: Failed is "true" while an item is reported as failed, and
        // Policy gives the policy's name.
        Assert.Equal("true", (await filter.GetValuesAsync("Failed", [agent.Id], default))[agent.Id]);
        Assert.Equal("Office", (await filter.GetValuesAsync("Policy", [agent.Id], default))[agent.Id]);

        // A malformed report is ignored; a new report replaces the item states.
        await agent.SendAsync(new ModuleMessage("shortcuts", "state", "2", "{not json"));
        // The new report lists only Word, so Excel then has no state (null) and Failed turns
        // "false".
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
        // The action is looked up by its type string among all registered schedulable actions.
        var action = scope.ServiceProvider.GetServices<ISchedulableAction>().Single(a => a.ActionType == "shortcuts.refresh-leases");

        Assert.Equal("shortcuts.manage", action.RequiredPermission);
        // Running it while unlicensed affects zero agents; the ping round trip then shows nothing
        // was sent to the agent.
        Assert.Equal(0, (await action.ExecuteAsync(new SchedulableActionContext("refresh"), default)).AffectedCount);
        await agent.SendAsync(new ModuleMessage("other", "ping", "1", "{}"));
        Assert.DoesNotContain(agent.Received, m => m.ModuleId == "shortcuts");
    }

    [Fact]
    public async Task McpTools_OverHttp_SaveAnItem_ResolveAnAgent_ListPolicies_ShowPathsToFullPathHoldersOnly()
    {
        var admin = await _factory.SignInAsync("admin");
        var viewer = await _factory.SignInAsync("viewer");
        var policy = await _factory.CreatePolicyAsync(admin, "Mcp policy");
        await using var agent = await _factory.ConnectAgentAsync();
        await AssignAsync(admin, policy.Id, ShortcutTargetKind.Agent, agent.Id.ToString());

        // Over HTTP the tool reads the caller's shortcuts.fullpath, which the admin holds.
        var item = LinuxItem("Terminal") with { Location = ShortcutLocation.FullPath, FullPath = "/opt/terminal.desktop" };
        var (text, isError) = await McpAsync(admin, "shortcuts_item_save", new { policyId = policy.Id, item });
        Assert.False(isError, text);
        var saved = JsonSerializer.Deserialize<ShortcutItemRecord>(text, JsonSerializerOptions.Web)!;
        Assert.Equal(("Terminal", "/opt/terminal.desktop"), (saved.Name, saved.FullPath));
        // The viewer's save through the same tool comes back as an error.
        Assert.True((await McpAsync(viewer, "shortcuts_item_save", new { policyId = policy.Id, item })).IsError);

        (text, _) = await McpAsync(admin, "shortcuts_effective_items", new { agentId = agent.Id });
        Assert.Equal(ShortcutKeys.Of(policy.Id, saved.Id), JsonDocument.Parse(text).RootElement.GetProperty("items")[0].GetProperty("key").GetString());
        // An unknown agent id gives this text with the error flag set.
        Assert.Equal(("Agent not found.", true), await McpAsync(admin, "shortcuts_effective_items", new { agentId = Guid.NewGuid() }));
        Assert.Contains("\"Mcp policy\"", (await McpAsync(viewer, "shortcuts_policies", new { })).Text);

        await agent.SendAsync(State(new ShortcutsStateReport
        {
            PolicyId = policy.Id,
            Items = [new() { ItemKey = ShortcutKeys.Of(policy.Id, saved.Id), State = ShortcutItemState.Applied, Path = "/opt/terminal.desktop" }],
        }));
        // The admin sees the reported path; the viewer gets an empty string for the same item.
        Assert.Equal("/opt/terminal.desktop", Path(await McpAsync(admin, "shortcuts_agent_state", new { agentId = agent.Id })));
        Assert.Equal("", Path(await McpAsync(viewer, "shortcuts_agent_state", new { agentId = agent.Id })));

        // Reads the path of the first item in an agent-state answer.
        static string? Path((string Text, bool IsError) answer) =>
            JsonDocument.Parse(answer.Text).RootElement.GetProperty("items")[0].GetProperty("path").GetString();
    }

    /// <summary>
    /// A new scope per call, so scoped services get a fresh lifetime for each resolution.
    /// </summary>
    private async Task<ShortcutsEffectivePolicy> ResolveAsync(Guid agentId)
    {
        using var scope = _factory.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<IShortcutsResolver>().ResolveManyAsync([agentId], default))[agentId];
    }
}

/*
 * Drives the restart module through a running server and connected test agents: agents send module
 * messages over the hub, and the tests read the stored results back over REST, through MCP tools
 * run in their own scope, and through server services. Most tests share one LabTagFactory from the
 * class fixture. They therefore give policies names that carry a fresh id and never assume an
 * empty store. Tests that count rows or events build their own factory instead. Against the shared
 * factory, pushes reach no agent and unlock requests get no answer, which two tests assert.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Restart;
using Obmelor.Shared.Enums;
using Obmelor.Shared.Restart;
using Obmelor.Tests.Server;
using static Obmelor.Tests.Server.ObmelorFactory;

namespace Obmelor.Tests.Restart;

/// <summary>
/// The Restart module's agent side through the running server: the hub messages, the push behind
/// the licence check, the fleet view, the filter fields and the MCP tools.
/// </summary>
public class RestartAgentTests : IClassFixture<LabTagFactory>
{
    /// <summary>
    /// Shared across the class through xUnit's class fixture, so agents, policies and assignments
    /// from one test stay visible in the others.
    /// </summary>
    private readonly LabTagFactory _factory;

    public RestartAgentTests(LabTagFactory factory) => _factory = factory;

    /// <summary>
    /// Wraps a payload as a 'restart' module message with a fresh message id, serialised with
    /// RestartWire.Json, the same options the tool results are read with.
    /// </summary>
    private static ModuleMessage Message(string type, object payload) =>
        new("restart", type, Guid.NewGuid().ToString(), JsonSerializer.Serialize(payload, RestartWire.Json));

    /// <summary>Runs one MCP tool as the host would: in a fresh scope, with the arguments as JSON.</summary>
    private static async Task<JsonElement> ToolAsync(ObmelorFactory factory, string name, object arguments)
    {
        // Scoped services such as the stores need a scope, and disposing it at the end releases
        // them.
        using var scope = factory.Services.CreateScope();
        // Single throws if no registered tool has this name or if more than one does.
        var tool = scope.ServiceProvider.GetServices<IModuleMcpTool>().Single(t => t.Name == name);
        // Each top-level property of the anonymous argument object becomes one dictionary entry,
        // and Clone gives each value its own copy of the JSON data.
        var args = JsonSerializer.SerializeToElement(arguments).EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        // 'admin' is passed as the calling user's name.
        var result = await tool.ExecuteAsync(new ModuleMcpToolContext(scope.ServiceProvider, args, "admin"), CancellationToken.None);
        // The tool's result object is serialised back to JSON so the tests read it like a REST
        // reply.
        return JsonSerializer.SerializeToElement(result, RestartWire.Json);
    }

    /// <summary>
    /// Posts a policy with only a name and an enabled flag and returns the new id.
    /// </summary>
    private static async Task<long> CreatePolicyAsync(HttpClient admin, string name, bool enabled = true) =>
        (await DataAsync(await admin.PostAsJsonAsync("/api/restart/policies", new { name, enabled }))).GetProperty("id").GetInt64();

    private static async Task AssignAsync(HttpClient admin, long policyId, string kind, string key) =>
        await DataAsync(await admin.PostAsJsonAsync("/api/restart/assignments", new { policyId, targetKind = kind, targetKey = key }));

    /// <summary>
    /// Runs once per storage engine, each time on a fresh factory.
    /// </summary>
    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task StateAndPolicyAck_FromTheHub_AreStored_AndReadBackOverRestAndMcp(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        // A plain user is enough to read an agent's state and events.
        var user = await factory.SignInAsync(UserRole.User);
        await using var agent = await factory.ConnectAgentAsync(hostname: "pc-state");
        var since = DateTimeOffset.Now.AddHours(-5);
        // Reasons carry a duplicate, which the stored state is expected to drop (see the reasons
        // check below).
        var report = new RestartStateReport
        {
            State = RestartState.Pending,
            Reasons = ["WindowsUpdate", "WindowsUpdate", "FileRename"],
            PendingSince = since,
            ReportedAt = DateTimeOffset.Now,
            LastBootTime = since.AddDays(-3),
            PrebootProtector = PrebootProtector.BitLockerPin,
            SnoozesUsed = 1
        };
        await agent.SendAsync(Message("state", report));
        // The same report again refreshes the row and writes no second event.
        await agent.SendAsync(Message("state", report));
        // The ack reports Held as false with HeldBy naming another server; the state below shows
        // this as heldByAnotherServer true.
        await agent.SendAsync(Message("policy-ack", new RestartPolicyAck { PolicyId = 7, Revision = 3, Held = false, HeldBy = "other-server" }));

        var state = await DataAsync(await user.GetAsync($"/api/restart/agents/{agent.Id}/state"));
        Assert.Equal("Pending", state.GetProperty("state").GetString());
        Assert.True(state.GetProperty("pending").GetBoolean());
        // The duplicate is removed while first-seen order is kept.
        Assert.Equal(["WindowsUpdate", "FileRename"], state.GetProperty("reasons").EnumerateArray().Select(r => r.GetString()));
        Assert.Equal("BitLockerPin", state.GetProperty("prebootProtector").GetString());
        // PendingSince comes back as the same instant that was sent.
        Assert.Equal(since, state.GetProperty("pendingSince").GetDateTimeOffset());
        Assert.Equal(7, state.GetProperty("policyId").GetInt64());
        Assert.Equal(3, state.GetProperty("appliedRevision").GetInt32());
        Assert.True(state.GetProperty("ackReceived").GetBoolean());
        Assert.True(state.GetProperty("heldByAnotherServer").GetBoolean());

        var events = await DataAsync(await user.GetAsync($"/api/restart/agents/{agent.Id}/events"));
        // Two identical reports yield a single event, whose detail joins the reasons with commas.
        var only = Assert.Single(events.EnumerateArray());
        Assert.Equal("Pending", only.GetProperty("event").GetString());
        Assert.Equal("WindowsUpdate,FileRename", only.GetProperty("detail").GetString());

        // The MCP tool returns the agent's state and its events together.
        var tool = await ToolAsync(factory, "restart_agent_state", new { agentId = agent.Id });
        Assert.Equal("Pending", tool.GetProperty("state").GetProperty("state").GetString());
        Assert.Single(tool.GetProperty("events").EnumerateArray());

        // An agent id that was never seen answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"/api/restart/agents/{Guid.NewGuid()}/state")).StatusCode);
    }

    [Fact]
    public async Task Connect_AsksForStatus_AndThePushDeliversNothingWhileTheLicenceIsRefused()
    {
        var admin = await _factory.SignInAsync(UserRole.Admin);
        await using var agent = await _factory.ConnectAgentAsync(hostname: "pc-push");
        // On connect the server sends a 'status' message whose payload is an empty JSON object.
        var status = await agent.WaitForMessageAsync(m => m.ModuleId == "restart" && m.Type == "status");
        Assert.Equal("{}", status.JsonPayload);

        // Assigning publishes a targeting change, whose push is refused like every other.
        var id = await CreatePolicyAsync(admin, "Push " + agent.Id);
        await AssignAsync(admin, id, "Agent", agent.Id.ToString());
        using (var scope = _factory.Services.CreateScope())
        {
            var pusher = scope.ServiceProvider.GetRequiredService<IRestartPolicyPusher>();
            // Both pushes report zero agents reached.
            Assert.Equal(0, await pusher.PushAsync([agent.Id], CancellationToken.None));
            Assert.Equal(0, await pusher.PushFleetAsync(CancellationToken.None));
            // The refresh action is found by its action type among all schedulable actions, and it
            // too reports zero affected.
            var refresh = scope.ServiceProvider.GetServices<ISchedulableAction>().Single(a => a.ActionType == "restart.refresh-leases");
            Assert.Equal(0, (await refresh.ExecuteAsync(new SchedulableActionContext("test"), CancellationToken.None)).AffectedCount);
        }
        // No 'policy' message reached the agent.
        Assert.DoesNotContain(agent.Received, m => m.Type == "policy");

        // The payload the push would send, built from the stored policy.
        var record = (await _factory.Services.GetRequiredService<IRestartPolicyStore>().GetPolicyAsync(id))!;
        // A fixed instant with a one-hour offset keeps the schedule expansion deterministic.
        var now = new DateTimeOffset(2026, 3, 4, 12, 0, 0, TimeSpan.FromHours(1));
        var cron = _factory.Services.GetRequiredService<IModuleCron>();
        // The expansion window runs from now to ten days later. '0 3 * * 6' is standard cron for
        // 03:00 every Saturday, and the settings' 10 matches LeaseUntil falling ten days after
        // now.
        var wire = RestartPolicyPusher.ToWire(record, new RestartSettings(true, 10), now, unlockAvailable: true,
            RestartSchedule.Expand(cron, "0 3 * * 6", now, now.AddDays(10)));
        Assert.Equal(now.AddDays(10), wire.LeaseUntil);
        // The policy has no opt-in, so an escrowed key offers nothing.
        Assert.False(wire.UnattendedUnlockAvailable);
        // PolicyJson produces the text sent to agents, so parsing it checks the wire names.
        var json = JsonDocument.Parse(RestartWire.PolicyJson(wire)).RootElement;
        Assert.Equal(id, json.GetProperty("policyId").GetInt64());
        // The policy was created with only a name and an enabled flag, so NotifyOnly and Countdown
        // are the values it carries by default.
        Assert.Equal("NotifyOnly", json.GetProperty("serverMode").GetString());
        Assert.Equal("Countdown", json.GetProperty("activeUserBehaviour").GetString());
        Assert.True(json.GetProperty("enforcementEnabled").GetBoolean());
        // Saturdays 03:00 from two days before now to two days after the lease: Mar 7 and Mar 14.
        Assert.Equal(2, json.GetProperty("scheduledRestarts").GetArrayLength());
        // A null policy serialises to the JSON literal null, not to an empty object.
        Assert.Equal("null", RestartWire.PolicyJson(null));
    }

    [Fact]
    public async Task UnlockRequest_IsDroppedWhileTheModuleIsBlocked()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "pc-unlock");
        // The status message is awaited first, so the unlock request is sent after the connect
        // exchange.
        await agent.WaitForMessageAsync(m => m.Type == "status");

        await agent.SendAsync(Message("unlock-request", new RestartUnlockRequest { PolicyId = 1, Revision = 1 }));

        // No reply is expected, so a fixed 300 ms delay gives the server time to act before the
        // test checks that nothing came back.
        await Task.Delay(300);
        Assert.DoesNotContain(agent.Received, m => m.Type == "unlock");
        // No state row was written for this agent either.
        Assert.Null(await _factory.Services.GetRequiredService<IRestartAgentStateStore>().GetAsync(agent.Id));
    }

    [Fact]
    public async Task EffectivePolicy_IsTheFirstAssignmentWithAnEnabledPolicy_OverRestAndMcp()
    {
        var admin = await _factory.SignInAsync(UserRole.Admin);
        // Both policy names carry the agent id to stay unique in the shared factory.
        await using var agent = await _factory.ConnectAgentAsync(hostname: "pc-lab", tags: ["lab-2"]);
        var lab = await CreatePolicyAsync(admin, "Lab " + agent.Id);
        var own = await CreatePolicyAsync(admin, "Own " + agent.Id);
        // The Tag assignment is created before the Agent one, so it is listed first and wins while
        // its policy is enabled.
        await AssignAsync(admin, lab, "Tag", "lab");
        await AssignAsync(admin, own, "Agent", agent.Id.ToString());

        var effective = await DataAsync(await admin.GetAsync($"/api/restart/agents/{agent.Id}/effective-policy"));
        Assert.Equal(lab, effective.GetProperty("policy").GetProperty("id").GetInt64());
        Assert.Equal("Tag", effective.GetProperty("assignment").GetProperty("targetKind").GetString());

        // A disabled policy is passed over for the next matching assignment.
        await DataAsync(await admin.PutAsJsonAsync($"/api/restart/policies/{lab}", new { name = "Lab " + agent.Id, enabled = false }));
        var tool = await ToolAsync(_factory, "restart_effective_policy", new { agentId = agent.Id.ToString() });
        Assert.Equal(own, tool.GetProperty("policy").GetProperty("id").GetInt64());
        Assert.Equal("Agent", tool.GetProperty("assignment").GetProperty("targetKind").GetString());
        // This agent has sent no policy-ack, so acknowledged is false.
        Assert.False(tool.GetProperty("acknowledged").GetBoolean());

        // An unknown agent id throws with an exact message; a value that is not a Guid also
        // throws.
        var missing = await Assert.ThrowsAsync<ModuleMcpToolException>(() => ToolAsync(_factory, "restart_effective_policy", new { agentId = Guid.NewGuid() }));
        Assert.Equal("Agent not found.", missing.Message);
        await Assert.ThrowsAsync<ModuleMcpToolException>(() => ToolAsync(_factory, "restart_effective_policy", new { agentId = "pc-lab" }));
    }

    [Fact]
    public async Task PoliciesTool_ListsSettingsPolicies_AndAssignmentsInPriorityOrder()
    {
        var admin = await _factory.SignInAsync(UserRole.Admin);
        var first = await CreatePolicyAsync(admin, "Tool A " + Guid.NewGuid());
        var second = await CreatePolicyAsync(admin, "Tool B " + Guid.NewGuid());
        await AssignAsync(admin, first, "Agent", Guid.NewGuid().ToString());
        await AssignAsync(admin, second, "Agent", Guid.NewGuid().ToString());
        // The whole current list is read and reversed, not just the two new ids, because the
        // shared factory may hold assignments from other tests and the reorder is given all of
        // them.
        var ids = (await DataAsync(await admin.GetAsync("/api/restart/assignments"))).EnumerateArray().Select(a => a.GetProperty("id").GetInt64()).Reverse().ToArray();
        await DataAsync(await admin.PostAsJsonAsync("/api/restart/assignments/reorder", new { assignmentIds = ids }));

        var tool = await ToolAsync(_factory, "restart_policies", new { });
        // leaseDays reads 14 from the factory's stored settings; the 10 passed to ToWire earlier
        // came from the test itself.
        Assert.Equal(14, tool.GetProperty("settings").GetProperty("leaseDays").GetInt32());
        Assert.Contains(tool.GetProperty("policies").EnumerateArray(), p => p.GetProperty("id").GetInt64() == second);
        // The tool lists assignments in the new priority order, which equals the reversed list.
        Assert.Equal(ids, tool.GetProperty("assignments").EnumerateArray().Select(a => a.GetProperty("id").GetInt64()));
    }

    [Fact]
    public async Task Fleet_CountsEveryState_AndListsOnlyTheAgentsWaiting_OverRestAndMcp()
    {
        // A fresh default factory, so the counts below see only these three agents.
        await using var factory = new ObmelorFactory();
        var user = await factory.SignInAsync(UserRole.User);
        await using var pending = await factory.ConnectAgentAsync(hostname: "pc-pending");
        await using var restarted = await factory.ConnectAgentAsync(hostname: "pc-restarted");
        await using var acked = await factory.ConnectAgentAsync(hostname: "pc-acked");
        await pending.SendAsync(Message("state", new RestartStateReport
        {
            State = RestartState.Overdue, Reasons = ["WindowsUpdate"], PendingSince = DateTimeOffset.Now.AddHours(-2), ReportedAt = DateTimeOffset.Now
        }));
        await restarted.SendAsync(Message("state", new RestartStateReport { State = RestartState.Restarted, ReportedAt = DateTimeOffset.Now }));
        // An ack alone leaves an Unknown placeholder row, which is not waiting for anything.
        await acked.SendAsync(Message("policy-ack", new RestartPolicyAck { PolicyId = 1, Revision = 1, Held = true }));

        var fleet = await DataAsync(await user.GetAsync("/api/restart/fleet/pending"));
        var counts = fleet.GetProperty("counts");
        // counts has one property per RestartState name, including states with no agents.
        Assert.Equal(Enum.GetNames<RestartState>().Length, counts.EnumerateObject().Count());
        Assert.Equal(1, counts.GetProperty("Overdue").GetInt32());
        Assert.Equal(1, counts.GetProperty("Restarted").GetInt32());
        // The ack-only agent is counted as Unknown.
        Assert.Equal(1, counts.GetProperty("Unknown").GetInt32());
        // restarted24h counts the Restarted report just sent.
        Assert.Equal(1, fleet.GetProperty("restarted24h").GetInt32());
        // Only the Overdue agent is listed; the Restarted agent and the Unknown placeholder are
        // not waiting.
        var row = Assert.Single(fleet.GetProperty("agents").EnumerateArray());
        Assert.Equal("pc-pending", row.GetProperty("hostname").GetString());
        Assert.True(row.GetProperty("isOnline").GetBoolean());

        // Filtering by Restarted lists no agents. A state of 7 and an unknown name are both
        // refused with 400.
        Assert.Equal(0, (await DataAsync(await user.GetAsync("/api/restart/fleet/pending?state=Restarted"))).GetProperty("total").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync("/api/restart/fleet/pending?state=7")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync("/api/restart/fleet/pending?state=Nope")).StatusCode);

        // The tool accepts 'overdue' in lower case and finds the one Overdue agent; an unknown
        // state name throws.
        var tool = await ToolAsync(factory, "restart_pending_fleet", new { state = "overdue", take = 5 });
        Assert.Equal(1, tool.GetProperty("total").GetInt32());
        await Assert.ThrowsAsync<ModuleMcpToolException>(() => ToolAsync(factory, "restart_pending_fleet", new { state = "Nope" }));
    }

    [Fact]
    public async Task FilterFields_GiveEachAgentsStoredValues()
    {
        // Two agents plus an id never seen, which shows the provider returns entries only for
        // agents with stored state.
        await using var agent = await _factory.ConnectAgentAsync(hostname: "pc-filter");
        await using var unprotected = await _factory.ConnectAgentAsync(hostname: "pc-filter-2");
        await agent.SendAsync(Message("state", new RestartStateReport
        {
            State = RestartState.Pending, Reasons = ["WindowsUpdate", "FileRename"], PendingSince = DateTimeOffset.Now.AddHours(-3.5),
            LastBootTime = DateTimeOffset.Now.AddDays(-9.9), PrebootProtector = PrebootProtector.FileVault, ReportedAt = DateTimeOffset.Now
        }));
        await unprotected.SendAsync(Message("state", new RestartStateReport { State = RestartState.Idle, ReportedAt = DateTimeOffset.Now }));

        using var scope = _factory.Services.CreateScope();
        var provider = scope.ServiceProvider.GetServices<IAgentFilterFieldProvider>().Single(p => p.ModuleId == "restart");
        Task<IReadOnlyDictionary<Guid, string?>> Values(string field) =>
            provider.GetValuesAsync(field, [agent.Id, unprotected.Id, Guid.NewGuid()], CancellationToken.None);

        // The State field offers every RestartState name as its allowed values.
        Assert.Equal(Enum.GetNames<RestartState>(), provider.Fields.Single(f => f.Name == "State").Values);
        Assert.Equal(new Dictionary<Guid, string?> { [agent.Id] = "Pending", [unprotected.Id] = "Idle" }, await Values("State"));
        // An agent without a boot protector gets an empty string, not null.
        Assert.Equal(new Dictionary<Guid, string?> { [agent.Id] = "FileVault", [unprotected.Id] = "" }, await Values("PrebootProtector"));
        // Hours and days are whole numbers rounded down: 3.5 hours gives '3' and 9.9 days gives
        // '9'. The Idle agent, with no pending time or boot time, gets null.
        Assert.Equal(new Dictionary<Guid, string?> { [agent.Id] = "3", [unprotected.Id] = null }, await Values("PendingHours"));
        Assert.Equal(new Dictionary<Guid, string?> { [agent.Id] = "9", [unprotected.Id] = null }, await Values("UptimeDays"));
        Assert.Equal("WindowsUpdate,FileRename", (await Values("Reasons"))[agent.Id]);
        // An unknown field name returns an empty map rather than throwing.
        Assert.Empty(await Values("Nope"));
    }
}

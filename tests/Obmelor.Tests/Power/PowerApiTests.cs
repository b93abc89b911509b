/*
 * Exercises the power endpoints end to end against a server built by ObmelorFactory, signing in
 * admin and operator clients and reading each reply's data through DataAsync. The policy test
 * walks through creation, refused duplicates and out-of-range values, update, role checks and
 * delete. It then reads the audit provider from the server's services to check which changes were
 * recorded. The assignment test needs a known collection key, so it uses a factory subclass that
 * adds one through configuration. The settings test checks that each module switch is written on
 * its own and audited only when its value changes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;
using static Obmelor.Tests.Server.ObmelorFactory;

namespace Obmelor.Tests.Power;

/// <summary>The Power REST API over the running server: policies, assignments and the module switches.</summary>
public class PowerApiTests
{
    /// <summary>The server with one configured collection, "berlin".</summary>
    private sealed class BerlinFactory(string engine) : ObmelorFactory(engine)
    {
        /// <summary>
        /// Adds one group in configuration-key form; the assignment test relies on it to accept a
        /// Collection target of 'berlin' and to refuse 'paris'.
        /// </summary>
        protected override void AddSettings(IDictionary<string, string?> settings)
        {
            // The ':0:' segment is how .NET configuration binding addresses the first element of a
            // list, so these three keys form a single group entry.
            settings["Groups:0:Kind"] = "Collection";
            settings["Groups:0:Key"] = "berlin";
            settings["Groups:0:Name"] = "Berlin";
        }
    }

    /// <summary>
    /// Reads an error reply's body as JSON and returns its top-level 'message' string; GetProperty
    /// throws if the body has no such property, so call it only on replies expected to carry one.
    /// </summary>
    private static async Task<string?> MessageAsync(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString();

    /// <summary>
    /// Runs once per storage engine listed by ObmelorFactory.Engines, so every assertion below must
    /// hold on each engine.
    /// </summary>
    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Policies_CrudOverRest_RefusingADuplicateNameAndAnOutOfRangeValue(string engine)
    {
        // A fresh factory per run starts with no policies, which the later Single and Empty checks
        // depend on.
        await using var factory = new ObmelorFactory(engine);
        var admin = await factory.SignInAsync(UserRole.Admin);

        // Values map setting keys to an ac/dc pair; dc for LidClose is sent as an explicit null so
        // the reply can be checked to carry it as JSON null.
        var created = await DataAsync(await admin.PostAsJsonAsync("/api/power/policies", new
        {
            name = "Office",
            description = "Desks",
            enabled = true,
            values = new Dictionary<string, object> { ["DisplayOff"] = new { ac = 600, dc = 300 }, ["LidClose"] = new { ac = 1, dc = (int?)null } }
        }));
        // This id addresses every later update and delete in the test.
        var id = created.GetProperty("id").GetInt64();
        Assert.Equal(600, created.GetProperty("values").GetProperty("DisplayOff").GetProperty("ac").GetInt32());
        Assert.Equal(JsonValueKind.Null, created.GetProperty("values").GetProperty("LidClose").GetProperty("dc").ValueKind);

        // The name is compared trimmed and case-insensitively.
        var duplicate = await admin.PostAsJsonAsync("/api/power/policies", new { name = " office ", enabled = true });
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);

        // The range is named in minutes, the unit an operator types (300 min = 18,000 s on the wire).
        var outOfRange = await admin.PostAsJsonAsync("/api/power/policies",
            new { name = "Long", enabled = true, values = new Dictionary<string, object> { ["DisplayOff"] = new { ac = 18001 } } });
        // 18001 seconds is one second past the DisplayOff limit, so the request is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, outOfRange.StatusCode);
        // The wording is asserted verbatim, so any change to the server's message text breaks this
        // line.
        Assert.Equal("'DisplayOff' takes a value between 0 and 300 min, or null for unmanaged.", await MessageAsync(outOfRange));

        // An edit replaces the values and records who changed it.
        var updated = await DataAsync(await admin.PutAsJsonAsync($"/api/power/policies/{id}",
            new { name = "Office hours", enabled = false, values = new Dictionary<string, object> { ["SleepAfter"] = new { ac = 1800 } } }));
        // Only SleepAfter remains; the DisplayOff and LidClose entries from creation no longer
        // appear.
        Assert.Equal(["SleepAfter"], updated.GetProperty("values").EnumerateObject().Select(p => p.Name));
        // The admin client's identity comes back as 'admin' in modifiedBy.
        Assert.Equal("admin", updated.GetProperty("modifiedBy").GetString());
        Assert.False(updated.GetProperty("enabled").GetBoolean());
        // Updating an id that does not exist answers 404 and does not create a policy.
        Assert.Equal(HttpStatusCode.NotFound,
            (await admin.PutAsJsonAsync("/api/power/policies/999", new { name = "Gone", enabled = true })).StatusCode);

        // Viewing is an operator's, managing an administrator's.
        var operatorClient = await factory.SignInAsync(UserRole.Operator);
        // The operator can list and sees exactly the one policy created above.
        Assert.Single((await DataAsync(await operatorClient.GetAsync("/api/power/policies"))).EnumerateArray());
        // The operator's delete is refused with 403, so the policy still exists for the admin
        // delete below.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.DeleteAsync($"/api/power/policies/{id}")).StatusCode);

        // A successful delete returns true as its data.
        Assert.True((await DataAsync(await admin.DeleteAsync($"/api/power/policies/{id}"))).GetBoolean());
        Assert.Empty((await DataAsync(await admin.GetAsync("/api/power/policies"))).EnumerateArray());
        // Deleting the same id a second time answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/power/policies/{id}")).StatusCode);

        // The audit provider is resolved from the server's root services to inspect what the
        // endpoints wrote.
        var audit = factory.Services.GetRequiredService<IAuditProvider>();
        // Exactly three entries are expected in time order. The refused duplicate and out-of-range
        // creates, the 404 update, the forbidden delete and the repeated delete add none.
        Assert.Equal(["Create", "Update", "Delete"],
            (await audit.QueryAsync(new AuditQueryFilter { EventType = "power.policy-changed" }))
                .OrderBy(e => e.Timestamp).Select(e => e.Action));
    }

    /// <summary>
    /// Runs once per storage engine, with the 'berlin' collection configured.
    /// </summary>
    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Assignments_CreateDeleteAndReorder(string engine)
    {
        // BerlinFactory is needed so that the 'berlin' Collection target passes validation.
        await using var factory = new BerlinFactory(engine);
        var admin = await factory.SignInAsync(UserRole.Admin);
        // A policy with no values is enough, since assignments only need its id.
        var policyId = (await DataAsync(await admin.PostAsJsonAsync("/api/power/policies", new { name = "Office", enabled = true })))
            .GetProperty("id").GetInt64();

        // An agent key is stored in its default form; priorities follow the order of creation.
        var agentId = Guid.NewGuid();
        // The agent key is sent in braces and upper case; the reply holds the default lowercase
        // hyphenated form, so the check below compares against agentId.ToString().
        var toAgent = await DataAsync(await admin.PostAsJsonAsync("/api/power/assignments",
            new { policyId, targetKind = "Agent", targetKey = agentId.ToString("B").ToUpperInvariant() }));
        Assert.Equal(agentId.ToString(), toAgent.GetProperty("targetKey").GetString());
        var toBerlin = await DataAsync(await admin.PostAsJsonAsync("/api/power/assignments",
            new { policyId, targetKind = "Collection", targetKey = "berlin" }));
        var toLab = await DataAsync(await admin.PostAsJsonAsync("/api/power/assignments",
            new { policyId, targetKind = "Tag", targetKey = " lab " }));
        // Each new assignment takes the next priority: 1, 2 and 3 in creation order.
        Assert.Equal([1, 2, 3], new[] { toAgent, toBerlin, toLab }.Select(a => a.GetProperty("priority").GetInt32()));
        // Tag keys are trimmed: ' lab ' comes back as 'lab'.
        Assert.Equal("lab", toLab.GetProperty("targetKey").GetString());

        // Refused before anything is written: an unknown collection, an agent key that is no id, a missing policy.
        foreach (var refused in new object[]
        {
            new { policyId, targetKind = "Collection", targetKey = "paris" },
            new { policyId, targetKind = "Agent", targetKey = "pc-01" },
            new { policyId = 999, targetKind = "Tag", targetKey = "lab" },
        })
        {
            // Each of these bodies is answered with 400, including the one that names the
            // nonexistent policy 999.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/power/assignments", refused)).StatusCode);
        }

        // The three assignment ids, kept for the reorder and delete checks.
        long a = toAgent.GetProperty("id").GetInt64(), b = toBerlin.GetProperty("id").GetInt64(), c = toLab.GetProperty("id").GetInt64();
        // Reorder takes the ids in their new order and returns the assignments in that order.
        var reordered = await DataAsync(await admin.PostAsJsonAsync("/api/power/assignments/reorder", new { assignmentIds = new[] { c, a, b } }));
        Assert.Equal([c, a, b], reordered.EnumerateArray().Select(x => x.GetProperty("id").GetInt64()));
        // Priorities are renumbered from 1 by position: c becomes 1, a becomes 2 and b becomes 3.
        Assert.Equal([1, 2, 3], reordered.EnumerateArray().Select(x => x.GetProperty("priority").GetInt32()));
        // Naming only two of the three ids is refused with 400, so a partial reorder is rejected.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await admin.PostAsJsonAsync("/api/power/assignments/reorder", new { assignmentIds = new[] { c, a } })).StatusCode);

        Assert.True((await DataAsync(await admin.DeleteAsync($"/api/power/assignments/{a}"))).GetBoolean());
        // A second delete of the same assignment answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/power/assignments/{a}")).StatusCode);
        // The remaining list comes back in priority order c, b after a is removed.
        Assert.Equal([c, b], (await DataAsync(await admin.GetAsync("/api/power/assignments"))).EnumerateArray().Select(x => x.GetProperty("id").GetInt64()));

        // Deleting the policy takes its assignments with it.
        await DataAsync(await admin.DeleteAsync($"/api/power/policies/{policyId}"));
        // The list is empty without any assignment having been deleted directly.
        Assert.Empty((await DataAsync(await admin.GetAsync("/api/power/assignments"))).EnumerateArray());
    }

    /// <summary>
    /// Runs only on the factory's default engine.
    /// </summary>
    [Fact]
    public async Task Settings_SwitchEachFlagOnItsOwn_AuditingOnlyAChange()
    {
        await using var factory = new ObmelorFactory();
        var admin = await factory.SignInAsync(UserRole.Admin);

        // A new server starts with both switches off.
        var initial = await DataAsync(await admin.GetAsync("/api/power/settings"));
        Assert.False(initial.GetProperty("enforcementEnabled").GetBoolean());
        Assert.False(initial.GetProperty("autoConvergeEnabled").GetBoolean());

        // Sending only enforcementEnabled leaves autoConvergeEnabled false, so an omitted field is
        // not reset.
        var enforced = await DataAsync(await admin.PutAsJsonAsync("/api/power/settings", new { enforcementEnabled = true }));
        Assert.True(enforced.GetProperty("enforcementEnabled").GetBoolean());
        Assert.False(enforced.GetProperty("autoConvergeEnabled").GetBoolean());

        // Enforcement unchanged (no second row), auto-converge switched.
        var both = await DataAsync(await admin.PutAsJsonAsync("/api/power/settings", new { enforcementEnabled = true, autoConvergeEnabled = true }));
        Assert.True(both.GetProperty("enforcementEnabled").GetBoolean());
        Assert.True(both.GetProperty("autoConvergeEnabled").GetBoolean());

        var audit = factory.Services.GetRequiredService<IAuditProvider>();
        // Exactly two toggle events in time order, each naming its switch in ResourceId.
        Assert.Equal(["EnforcementEnabled", "AutoConvergeEnabled"],
            (await audit.QueryAsync(new AuditQueryFilter { EventType = "power.enforcement-toggled" }))
                .OrderBy(e => e.Timestamp).Select(e => e.ResourceId));
    }
}

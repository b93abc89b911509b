/*
 * Drives the restart endpoints through signed-in HTTP clients against a test server and checks the
 * status codes and JSON each call returns. The policy test runs once per storage engine. It walks
 * one policy through creation, update, assignments, reordering and deletion, and each step relies
 * on the state the previous one left. The settings test checks that a refused save leaves the
 * earlier values in place. The admin client writes, while the user client may only read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;
using static Obmelor.Tests.Server.ObmelorFactory;

namespace Obmelor.Tests.Restart;

/// <summary>The Restart REST API over the running server: policies with their windows, assignments, settings.</summary>
public class RestartApiTests
{
    /// <summary>The server with one configured collection, "lab".</summary>
    private sealed class LabFactory(string engine) : ObmelorFactory(engine)
    {
        /// <summary>
        /// Configures a collection keyed lab, so the assignment to Collection lab below resolves
        /// while the key nope stays unknown.
        /// </summary>
        protected override void AddSettings(IDictionary<string, string?> settings)
        {
            settings["Groups:0:Kind"] = "Collection";
            settings["Groups:0:Key"] = "lab";
            settings["Groups:0:Name"] = "Lab";
        }
    }

    /// <summary>
    /// Builds a window body with the JSON names the API binds. The day mask has one bit per
    /// weekday, with Monday in bit 0, so 31 is Monday to Friday and 96 is Saturday and Sunday.
    /// Minutes count from midnight, so Window(31, 120, 120) runs from 02:00 to 04:00 on weekdays.
    /// </summary>
    private static object Window(int dayMask, int start, int duration) =>
        new { dayMask, startMinute = start, durationMinutes = duration };

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Policies_WindowsAndAssignments_CrudOverRest(string engine)
    {
        await using var factory = new LabFactory(engine);
        var admin = await factory.SignInAsync(UserRole.Admin);

        // A default request stores (its ServerMode passes the column's CHECK).
        var created = await DataAsync(await admin.PostAsJsonAsync("/api/restart/policies",
            new { name = "Nightly", windows = new[] { Window(31, 120, 120) } }));
        // Every later call in this test uses this id. A new policy starts at revision 1 and, with
        // no mode or countdown given, takes NotifyOnly and steps of 60, 15 and 5 minutes.
        var id = created.GetProperty("id").GetInt64();
        Assert.Equal(1, created.GetProperty("revision").GetInt32());
        Assert.Equal("NotifyOnly", created.GetProperty("serverMode").GetString());
        Assert.Equal([60, 15, 5], created.GetProperty("countdownMinutes").EnumerateArray().Select(e => e.GetInt32()));

        // A second policy with the name Nightly is refused with 409 Conflict.
        var duplicate = await admin.PostAsJsonAsync("/api/restart/policies", new { name = "Nightly", windows = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        // A day mask of 0 selects no day, so the window is refused with 400 and the message names
        // the field.
        var badWindow = await admin.PostAsJsonAsync("/api/restart/policies", new { name = "Bad", windows = new[] { Window(0, 120, 60) } });
        Assert.Equal(HttpStatusCode.BadRequest, badWindow.StatusCode);
        Assert.Contains("dayMask", (await badWindow.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        // An update replaces the windows and bumps the revision.
        var updated = await DataAsync(await admin.PutAsJsonAsync($"/api/restart/policies/{id}", new
        {
            name = "Nightly",
            serverMode = "Enforce",
            windows = new[] { Window(31, 1380, 240), Window(96, 0, 1440) }
        }));
        Assert.Equal(2, updated.GetProperty("revision").GetInt32());
        var read = await DataAsync(await admin.GetAsync($"/api/restart/policies/{id}"));
        Assert.Equal("Enforce", read.GetProperty("serverMode").GetString());
        // The two new windows read back in the order sent: 23:00 (1380), then midnight (0). The
        // original 02:00 window is gone, so an update replaces the list rather than appending to
        // it.
        Assert.Equal([1380, 0], read.GetProperty("windows").EnumerateArray().Select(w => w.GetProperty("startMinute").GetInt32()));

        // Assignments: an agent key is normalised, a collection must exist, priorities follow the order.
        var agentId = Guid.NewGuid();
        // The key is sent as an upper-case GUID and comes back in the lower-case form that
        // Guid.ToString gives.
        var toAgent = await DataAsync(await admin.PostAsJsonAsync("/api/restart/assignments",
            new { policyId = id, targetKind = "Agent", targetKey = agentId.ToString().ToUpperInvariant() }));
        Assert.Equal(agentId.ToString(), toAgent.GetProperty("targetKey").GetString());
        var toLab = await DataAsync(await admin.PostAsJsonAsync("/api/restart/assignments",
            new { policyId = id, targetKind = "Collection", targetKey = "lab" }));
        // A collection key that is not configured is refused with 400.
        var unknown = await admin.PostAsJsonAsync("/api/restart/assignments", new { policyId = id, targetKind = "Collection", targetKey = "nope" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        long a = toAgent.GetProperty("id").GetInt64(), b = toLab.GetProperty("id").GetInt64();
        // Sending b before a gives b the lower priority number, so sorting the response by
        // priority yields b, then a.
        var reordered = await DataAsync(await admin.PostAsJsonAsync("/api/restart/assignments/reorder", new { assignmentIds = new[] { b, a } }));
        Assert.Equal([b, a], reordered.EnumerateArray().OrderBy(x => x.GetProperty("priority").GetInt32()).Select(x => x.GetProperty("id").GetInt64()));
        // A reorder list that omits assignment a is refused with 400.
        var partial = await admin.PostAsJsonAsync("/api/restart/assignments/reorder", new { assignmentIds = new[] { b } });
        Assert.Equal(HttpStatusCode.BadRequest, partial.StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/restart/assignments/{a}")).StatusCode);
        // The first delete removed the assignment, so deleting it again answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/restart/assignments/{a}")).StatusCode);

        // A user may read but not write; deleting the policy takes its assignments with it.
        var user = await factory.SignInAsync(UserRole.User);
        // The User role may list policies but gets 403 on a delete, so the policy is still there
        // for the admin delete that follows.
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("/api/restart/policies")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.DeleteAsync($"/api/restart/policies/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/restart/policies/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/restart/policies/{id}")).StatusCode);
        // Assignment b still pointed at the deleted policy, so this empty list shows it was
        // removed along with the policy.
        Assert.Equal(0, (await DataAsync(await admin.GetAsync("/api/restart/assignments"))).GetArrayLength());
    }

    [Fact]
    public async Task Settings_SaveEnforcementAndLease_AndRefuseALeaseOutOfRange()
    {
        await using var factory = new ObmelorFactory();
        var admin = await factory.SignInAsync(UserRole.Admin);

        var seeded = await DataAsync(await admin.GetAsync("/api/restart/settings"));
        Assert.False(seeded.GetProperty("enforcementEnabled").GetBoolean());
        Assert.Equal(14, seeded.GetProperty("leaseDays").GetInt32());

        var saved = await DataAsync(await admin.PutAsJsonAsync("/api/restart/settings", new { enforcementEnabled = true, leaseDays = 30 }));
        Assert.True(saved.GetProperty("enforcementEnabled").GetBoolean());
        Assert.Equal(30, saved.GetProperty("leaseDays").GetInt32());

        // The lease is checked before anything is written, so the switch stays as it was too.
        var refused = await admin.PutAsJsonAsync("/api/restart/settings", new { enforcementEnabled = false, leaseDays = 0 });
        // A lease of 0 days is out of range and refused with 400, even though the same request
        // also asks to turn enforcement off.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var after = await DataAsync(await admin.GetAsync("/api/restart/settings"));
        // Both values read back as last saved, true and 30, so the refused request changed
        // neither.
        Assert.True(after.GetProperty("enforcementEnabled").GetBoolean());
        Assert.Equal(30, after.GetProperty("leaseDays").GetInt32());
    }
}

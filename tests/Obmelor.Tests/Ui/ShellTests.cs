/*
 * Drives the host's UI shell through the running test server, with the Restart module's pages,
 * tab, audit events and scheduled action as the contributions under test. Most tests sign in with
 * a role, request a page over HTTP and search the prerendered HTML. Others read services straight
 * from the server's container: the audit provider, the scheduled action runner and the
 * localization service. One test renders in bUnit with HeldAuthorization to show that a
 * double-clicked save and delete each run once. Principal builds a ClaimsPrincipal for the calls
 * made to the runner without HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Restart;
using Obmelor.Server.Components;
using Obmelor.Server.Scheduling;
using Obmelor.Server.Services;
using Obmelor.Shared.Enums;
using Obmelor.Shared.Restart;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Ui;

/// <summary>
/// The UI shell through the running server, on the Restart module's contributions: pages are
/// requested over HTTP and read as the server prerenders them.
/// </summary>
public class ShellTests : IClassFixture<ShellTests.Factory>
{
    /// <summary>
    /// Declared empty so that this class has a fixture type of its own; it adds nothing to
    /// ObmelorFactory.
    /// </summary>
    public sealed class Factory : ObmelorFactory;

    private readonly Factory _factory;

    public ShellTests(Factory factory) => _factory = factory;

    [Fact]
    public async Task Pages_SendAnonymousUsersToTheLoginForm_WhichShowsAFailedSignIn()
    {
        var client = _factory.CreateAnonymousClient();

        // An anonymous page request is redirected to /login, with the requested path carried in
        // ReturnUrl.
        var redirect = await client.GetAsync("/agents");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal("/login", redirect.Headers.Location!.AbsolutePath);
        Assert.Contains("ReturnUrl=%2Fagents", redirect.Headers.Location.Query);

        // The login form posts to account/login and keeps the return path in a field.
        var login = await client.GetStringAsync("/login?ReturnUrl=%2Fagents");
        Assert.Contains("action=\"account/login\"", login);
        Assert.Contains("name=\"password\"", login);
        Assert.Contains("value=\"/agents\"", login);

        // A wrong password must redirect back to the login form with failed=true and the same
        // ReturnUrl.
        var failed = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "admin",
            ["password"] = "wrong",
            ["returnUrl"] = "/agents"
        }));
        // The Location header is relative here, so OriginalString is compared and then requested
        // as is.
        Assert.Equal("/login?failed=true&ReturnUrl=%2Fagents", failed.Headers.Location!.OriginalString);
        Assert.Contains("Wrong user name or password.", await client.GetStringAsync(failed.Headers.Location.OriginalString));
    }

    [Fact]
    public async Task AgentsPage_ListsTheConnectedAgentInTheResponsiveTable_AndFiltersOnARestartField()
    {
        // A unique hostname keeps the table assertions from matching another test's agent.
        var hostname = "ui-" + Guid.NewGuid().ToString("N")[..8];
        await using var agent = await _factory.ConnectAgentAsync(hostname: hostname);
        // The agent reports a Pending restart state with one reason, serialized with the module's
        // JSON options.
        await agent.SendAsync(new ModuleMessage("restart", "state", Guid.NewGuid().ToString(), JsonSerializer.Serialize(
            new RestartStateReport { State = RestartState.Pending, Reasons = ["WindowsUpdate"], ReportedAt = DateTimeOffset.UtcNow },
            RestartWire.Json)));
        var client = await _factory.SignInAsync(UserRole.User);

        var all = await client.GetStringAsync("/agents");
        Assert.Contains("<table class=\"responsive-table\">", all);
        Assert.Contains($"href=\"agents/{agent.Id}\">{hostname}</a>", all);
        Assert.Contains("<td>Online</td>", all);
        // The field filter reads Module.restart.State: Pending lists the host, Overdue does not,
        // and an unknown module name matches nothing.
        Assert.Contains(hostname, await client.GetStringAsync("/agents?field=Module.restart.State&value=Pending"));
        Assert.DoesNotContain(hostname, await client.GetStringAsync("/agents?field=Module.restart.State&value=Overdue"));
        Assert.DoesNotContain(hostname, await client.GetStringAsync("/agents?field=Module.nosuch.State&value=Pending"));
    }

    [Fact]
    public async Task AgentPage_ShowsTheRestartTab()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "tab-host");
        var client = await _factory.SignInAsync(UserRole.User);

        // Named, as the first tab is whichever joined module orders lowest.
        var page = await client.GetStringAsync($"/agents/{agent.Id}?tab=restart");

        // The host's name is the page heading, and the tab link and the tab's content are both
        // present.
        Assert.Contains("<h1>tab-host</h1>", page);
        Assert.Contains($"href=\"agents/{agent.Id}?tab=restart\">Restart</a>", page);
        Assert.Contains("data-testid=\"restart-agent-tab\"", page);
    }

    [Fact]
    public async Task AgentPage_ShowsTheTabsOfModulesForTheAgentsOs_AndFallsBackFromAnotherOsTab()
    {
        // Only the second agent passes macOS; the first uses the factory's default operating
        // system.
        await using var pc = await _factory.ConnectAgentAsync(hostname: "os-pc");
        await using var mac = await _factory.ConnectAgentAsync(hostname: "os-mac", operatingSystem: "macOS");
        var client = await _factory.SignInAsync(UserRole.Admin);

        // With no tab named, the PC page links a bitlocker tab and no filevault tab.
        var pcPage = await client.GetStringAsync($"/agents/{pc.Id}");
        Assert.Contains("?tab=bitlocker\"", pcPage);
        Assert.DoesNotContain("?tab=filevault\"", pcPage);
        // The Mac page is asked for the bitlocker tab, which it does not offer.
        var macPage = await client.GetStringAsync($"/agents/{mac.Id}?tab=bitlocker");
        Assert.Contains("?tab=filevault\"", macPage);
        Assert.Contains("?tab=restart\"", macPage);
        // Restart and filevault are linked for the Mac, but bitlocker, power and bios are not.
        Assert.DoesNotContain("?tab=bitlocker\"", macPage);
        Assert.DoesNotContain("?tab=power\"", macPage);
        Assert.DoesNotContain("?tab=bios\"", macPage);
        // The page falls back to filevault and marks that link active.
        Assert.Contains("class=\"active\" href=\"" + $"agents/{mac.Id}?tab=filevault", macPage);
    }

    [Fact]
    public async Task HostEvents_SignInsSignOutAndAFirstAgentConnection_ShowOnTheAuditPage()
    {
        var client = _factory.CreateAnonymousClient();
        // A failed login for operator, then a real sign-in and a logout, should each leave an
        // audit event under that name.
        await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "operator", ["password"] = "wrong" }));
        client = await _factory.SignInAsync(UserRole.Operator);
        await client.PostAsync("/account/logout", null);
        // The same id connects twice, the first connection closed; only one AgentRegistered event
        // for that id is expected.
        var id = Guid.NewGuid();
        await (await _factory.ConnectAgentAsync(id, "registered-host")).DisposeAsync();
        await using var again = await _factory.ConnectAgentAsync(id, "registered-host");

        var audit = _factory.Services.GetRequiredService<IAuditProvider>();
        Assert.Contains(await audit.QueryAsync(new AuditQueryFilter { EventType = "LoginFailure" }), e => e.Username == "operator" && e.IpAddress != null);
        Assert.Contains(await audit.QueryAsync(new AuditQueryFilter { EventType = "LoginSuccess" }), e => e.Username == "operator");
        Assert.Contains(await audit.QueryAsync(new AuditQueryFilter { EventType = "Logout" }), e => e.Username == "operator");
        Assert.Single(await audit.QueryAsync(new AuditQueryFilter { EventType = "AgentRegistered" }), e => e.AgentId == id);
        // The event shows on the viewer's audit page, with the quotes around the hostname
        // HTML-encoded.
        Assert.Contains("Agent &#x27;registered-host&#x27; registered", await (await _factory.SignInAsync(UserRole.Viewer)).GetStringAsync("/audit?type=AgentRegistered"));
    }

    [Fact]
    public async Task PoliciesPages_ShowTheRestartCard_Page_AndEditor()
    {
        var client = await _factory.SignInAsync(UserRole.Admin);
        var created = await client.PostAsJsonAsync("/api/restart/policies", new { name = "Weekly window", description = "" });
        created.EnsureSuccessStatusCode();
        // The new policy's id is read from data.id in the JSON response and used for the editor
        // URL.
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("id").GetInt64();

        var policies = await client.GetStringAsync("/policies");
        Assert.Contains("data-testid=\"restart-policies-summary\"", policies);
        Assert.Contains("href=\"policies/restart\"", policies);
        Assert.Contains("data-testid=\"restart-page\"", await client.GetStringAsync("/policies/restart"));
        Assert.Contains("data-testid=\"restart-editor-page\"", await client.GetStringAsync("/policies/restart/new"));
        Assert.Contains("value=\"Weekly window\"", await client.GetStringAsync($"/policies/restart/editor/{id}"));
    }

    [Fact]
    public async Task RestartEditorAndDelete_ClickedTwiceDuringThePermissionCheck_RunOnce()
    {
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = new BunitContext();
        // The user is an admin whose permission checks are held during each ClickTwiceAsync.
        var authorization = HeldAuthorization.AddTo(context, scope.ServiceProvider, UserRole.Admin);
        var name = "Twice " + Guid.NewGuid().ToString("N")[..8];

        var editor = context.Render<RestartPolicyNewPage>();
        // A unique name lets Assert.Single find only this test's policy, so a second created
        // policy would fail it.
        editor.WaitForElement("[data-testid=restart-form-name]").Change(name);
        await authorization.ClickTwiceAsync(() => editor.Find("[data-testid=restart-form-save]").ClickAsync(new()));

        var policy = Assert.Single(await scope.ServiceProvider.GetRequiredService<IRestartPolicyStore>().GetPoliciesAsync(), p => p.Name == name);
        Assert.Empty(editor.FindAll("[data-testid=restart-form-error]"));

        // A second delete would find nothing and toast NotFound after the first one's success.
        var page = context.Render<RestartPoliciesTab>();
        // The delete button is found inside the row carrying the new policy's id, and it opens a
        // confirmation whose OK is clicked twice.
        await page.WaitForElement($"[data-policy='{policy.Id}'] [data-testid=restart-policy-delete]").ClickAsync(new());
        await authorization.ClickTwiceAsync(() => page.Find("[data-testid=restart-confirm-ok]").ClickAsync(new()));
        // No error toast means the second confirm did not run a delete of its own.
        Assert.DoesNotContain(scope.ServiceProvider.GetRequiredService<ModuleToasts>().Current, t => t.IsError);
    }

    [Fact]
    public async Task RestartContributions_AreHidden_FromAUserWithoutRestartView()
    {
        // A viewer gets none of the Restart contributions: no card or link on /policies, a
        // no-such-page text for the restart page, and no restart tab.
        await using var agent = await _factory.ConnectAgentAsync();
        var client = await _factory.SignInAsync(UserRole.Viewer);

        var policies = await client.GetStringAsync("/policies");
        Assert.DoesNotContain("policies/restart", policies);
        Assert.DoesNotContain("restart-policies-summary", policies);
        Assert.Contains("No such policy page.", await client.GetStringAsync("/policies/restart"));
        Assert.DoesNotContain("restart-agent-tab", await client.GetStringAsync($"/agents/{agent.Id}"));
    }

    [Fact]
    public async Task AuditPage_ListsEvents_FilteredByAModuleType_WithItsLocalizedName()
    {
        var audit = _factory.Services.GetRequiredService<IAuditProvider>();
        // The random marker tells this event apart from any others in the shared audit log.
        var marker = Guid.NewGuid().ToString("N");
        await audit.LogAsync(new AuditEvent { EventType = "restart.policy-changed", Username = "admin", Description = "policy " + marker });
        var client = await _factory.SignInAsync(UserRole.Viewer);

        // The type filter shows the event under its localized name, and another restart type
        // leaves it out.
        var matching = await client.GetStringAsync("/audit?type=restart.policy-changed");
        Assert.Contains("policy " + marker, matching);
        Assert.Contains("<td>Restart policy changed</td>", matching);
        Assert.DoesNotContain(marker, await client.GetStringAsync("/audit?type=restart.settings-changed"));
    }

    [Fact]
    public async Task Scheduler_OffersRunNow_ToAHolderOfThePermission_AndRunsTheRefreshLeasesAction()
    {
        // An admin is offered Run now, while a user sees the restart action listed without that
        // button.
        Assert.Contains("Run now", await (await _factory.SignInAsync(UserRole.Admin)).GetStringAsync("/scheduler"));
        var page = await (await _factory.SignInAsync(UserRole.User)).GetStringAsync("/scheduler");
        Assert.Contains("Refresh restart policy leases", page);
        Assert.DoesNotContain("Run now", page);

        // The runner is called directly with built principals: the admin's run reports 0 affected,
        // and the user's throws UnauthorizedAccessException.
        var runner = _factory.Services.GetRequiredService<ScheduledActionRunner>();
        var result = await runner.RunNowAsync(Principal(UserRole.Admin), "restart.refresh-leases", "test");
        Assert.Equal(0, result.AffectedCount);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            runner.RunNowAsync(Principal(UserRole.User), "restart.refresh-leases", "test"));
    }

    [Fact]
    public void Localization_ReadsTheHostAndModuleTables_AndShowsAnUnknownKeyAsItself()
    {
        // Keys resolve from both the module's and the host's tables, Get puts its argument into
        // the text, and a missing key comes back as itself.
        var text = _factory.Services.GetRequiredService<ILocalizationService>();

        Assert.Equal("Restart", text["Restart.Tab.Title"]);
        Assert.Equal("Save", text["Common.Save"]);
        Assert.Equal("Done: 3 affected.", text.Get("Scheduler.Result", 3));
        Assert.Equal("No.Such.Key", text["No.Such.Key"]);
    }

    /// <summary>
    /// The user is named after the role in lower case and carries it as a role claim; the non-empty
    /// Test authentication type makes the identity count as authenticated.
    /// </summary>
    internal static ClaimsPrincipal Principal(UserRole role) => new(new ClaimsIdentity(
        [new Claim(ClaimTypes.Name, role.ToString().ToLowerInvariant()), new Claim(ClaimTypes.Role, role.ToString())], "Test"));
}

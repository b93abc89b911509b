/*
 * Checks the BIOS module's pages through the running test server and through bUnit renders that
 * borrow its services. Each test connects a fake agent that reports a model with a fresh random
 * suffix and Secure Boot at Disable. An editor then posts a baseline for that model with Secure
 * Boot at Enable, so the agent differs from its baseline. The first test searches the prerendered
 * HTML for test ids and text, mostly as a viewer. The other two render components in a bUnit
 * context whose missing services fall back to a scope of the server's container, and the last
 * counts toasts to show that double clicks run once.
 */
using System.Net.Http.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Bios;
using Obmelor.Server.Components;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;
using Obmelor.Tests.Ui;

namespace Obmelor.Tests.Bios;

/// <summary>The BIOS pages as the server prerenders them for a signed-in user.</summary>
public class BiosPageTests : IClassFixture<BiosPageTests.Factory>
{
    /// <summary>
    /// Declared empty so that this class has a fixture type of its own; it adds nothing to
    /// ObmelorFactory.
    /// </summary>
    public sealed class Factory : ObmelorFactory;

    private readonly Factory _factory;

    public BiosPageTests(Factory factory) => _factory = factory;

    [Fact]
    public async Task PoliciesPages_AndTheAgentTab_Render()
    {
        // The eight hex digits keep the model unique, so the baseline and the page text can only
        // match this test's agent among all those on the shared server.
        var model = "ProBook " + Guid.NewGuid().ToString("N")[..8];
        await using var agent = await _factory.ConnectAgentAsync(hostname: "page-host");
        // Secure Boot is reported as Disable, which the baseline posted below contradicts.
        await agent.SendAsync(BiosServerTests.Report(model, secureBoot: "Disable"));
        var editor = await _factory.SignInAsync(UserRole.Editor);
        // The response is read with the module's JSON options only to get the new baseline's id
        // for the edit page request.
        var baseline = await (await editor.PostAsJsonAsync("api/bios/baselines", new BiosBaselineRequest(
            "Page " + model, null, "HP", model, true, new Dictionary<string, string> { ["Secure Boot"] = "Enable" })))
            .Content.ReadFromJsonAsync<Shared.DTOs.ApiResponse<BiosBaseline>>(BiosWire.Json);
        // Every page is read as a viewer except the new-baseline page, which is fetched with the
        // editor's client.
        var viewer = await _factory.SignInAsync(UserRole.Viewer);

        var policies = await viewer.GetStringAsync("/policies");
        Assert.Contains("data-testid=\"bios-policies-summary\"", policies);
        Assert.Contains("href=\"policies/bios\"", policies);
        var page = await viewer.GetStringAsync("/policies/bios");
        Assert.Contains("data-testid=\"bios-page\"", page);
        Assert.Contains(model, page);
        var edit = await viewer.GetStringAsync($"/policies/bios/baselines/{baseline!.Data!.Id}");
        Assert.Contains(model, edit);
        var create = await editor.GetStringAsync("/policies/bios/baselines/new");
        Assert.Contains("data-testid=\"bios-baseline-editor\"", create);
        // The state=drifted query must list the agent by hostname, because its Secure Boot value
        // differs from the baseline's.
        var compliance = await viewer.GetStringAsync("/policies/bios/compliance?state=drifted");
        Assert.Contains("data-testid=\"bios-compliance-page\"", compliance);
        Assert.Contains("page-host", compliance);
        // The remediate dialog's file picker is the host's script.
        Assert.Contains("obmelorPickFile", await viewer.GetStringAsync("/obmelor.js"));

        // The tab query selects the BIOS tab, and Secure Boot shows there as a setting the agent
        // reported.
        var tab = await viewer.GetStringAsync($"/agents/{agent.Id}?tab=bios");
        Assert.Contains("data-testid=\"bios-agent-tab\"", tab);
        Assert.Contains("Secure Boot", tab);

        // Every text the pages show is in the module's string table: an unknown key would show as itself.
        Assert.All(new[] { policies, page, edit, create, compliance, tab }, html => Assert.DoesNotContain("Bios.", html));
    }

    /// <summary>
    /// Only the first agent's model has a baseline, so switching the same rendered tab between the
    /// two agents shows whether a chosen state filter still hides rows.
    /// </summary>
    [Fact]
    public async Task AgentTab_StateFilter_AppliesOnlyWhileTheAgentHasABaseline()
    {
        var model = "ProBook " + Guid.NewGuid().ToString("N")[..8];
        await using var managed = await _factory.ConnectAgentAsync(hostname: "filter-managed");
        await managed.SendAsync(BiosServerTests.Report(model, secureBoot: "Disable"));
        await using var unmanaged = await _factory.ConnectAgentAsync(hostname: "filter-unmanaged");
        // No baseline targets this agent's ZBook model, since the random suffix is never used for
        // one.
        await unmanaged.SendAsync(BiosServerTests.Report("ZBook " + Guid.NewGuid().ToString("N")[..8]));
        var editor = await _factory.SignInAsync(UserRole.Editor);
        (await editor.PostAsJsonAsync("api/bios/baselines", new BiosBaselineRequest(
            "Filter " + model, null, "HP", model, true, new Dictionary<string, string> { ["Secure Boot"] = "Enable" }))).EnsureSuccessStatusCode();
        // The scope stays open for the whole test because the bUnit context resolves every service
        // it does not register from it.
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = new BunitContext();
        // Authorization is stubbed as an authorized user named viewer, with no roles set.
        context.AddAuthorization().SetAuthorized("viewer");
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);

        var tab = context.Render<BiosAgentTab>(p => p.Add(t => t.AgentId, managed.Id));
        tab.WaitForElement("[data-testid=bios-agent-state]").Change(nameof(BiosSettingState.Drifted));
        // Wake Delay is not a setting of the baseline, so choosing Drifted hides its row for the
        // managed agent.
        Assert.DoesNotContain("Wake Delay", tab.Markup);

        // The other agent has no baseline, so the filter is not offered and no longer hides its rows.
        tab.Render(p => p.Add(t => t.AgentId, unmanaged.Id));
        // The new agent id is set on the same rendered instance, so the Drifted choice is still
        // held; WaitForAssertion allows the tab to load the other agent asynchronously.
        tab.WaitForAssertion(() => Assert.Contains("Wake Delay", tab.Markup));
    }

    [Fact]
    public async Task ButtonsAndEditor_ClickedTwiceDuringThePermissionCheck_RunOnce()
    {
        var model = "ProBook " + Guid.NewGuid().ToString("N")[..8];
        await using var agent = await _factory.ConnectAgentAsync(hostname: "confirm-twice");
        await agent.SendAsync(BiosServerTests.Report(model, secureBoot: "Disable"));
        var baseline = await (await (await _factory.SignInAsync(UserRole.Editor)).PostAsJsonAsync("api/bios/baselines", new BiosBaselineRequest(
            "Twice " + model, null, "HP", model, true, new Dictionary<string, string> { ["Secure Boot"] = "Enable" })))
            .Content.ReadFromJsonAsync<Shared.DTOs.ApiResponse<BiosBaseline>>(BiosWire.Json);
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = new BunitContext();
        // Signs in as Operator and holds every permission check, so each ClickTwiceAsync below
        // fires both clicks before the first check returns.
        var authorization = HeldAuthorization.AddTo(context, scope.ServiceProvider, UserRole.Operator);
        // The toasts come from the server scope's ModuleToasts, and their count is how the test
        // tells one run from two.
        var toasts = scope.ServiceProvider.GetRequiredService<ModuleToasts>();

        // The password dialog is opened for one target, switched to Remove and confirmed twice.
        var password = context.Render<BiosPasswordButton>(p => p.Add(b => b.Agents, [new BiosPasswordTarget(agent.Id, "confirm-twice")]));
        await password.Find("[data-testid=bios-password]").ClickAsync(new());
        password.Find("[data-testid=bios-password-mode]").Change(nameof(BiosPasswordMode.Remove));
        await authorization.ClickTwiceAsync(() => password.Find("[data-testid=bios-password-ok]").ClickAsync(new()));
        // Unlicensed, every send answers with a toast of its own: one send, one toast.
        Assert.Single(toasts.Current);

        // The compliance record is built by hand in the Drifted state rather than read from the
        // server.
        var remediate = context.Render<BiosRemediateButton>(p => p.Add(b => b.Agent, new BiosAgentCompliance(
            agent.Id, "confirm-twice", BiosComplianceState.Drifted, "HP", null, null, null, null, null, null, [])));
        await remediate.Find("[data-testid=bios-remediate]").ClickAsync(new());
        await authorization.ClickTwiceAsync(() => remediate.Find("[data-testid=bios-remediate-ok]").ClickAsync(new()));
        // Two toasts in all: the password send's and a single one from the double-clicked
        // remediate.
        Assert.Equal(2, toasts.Current.Count);

        // Waiting for the save button lets the editor finish loading the stored baseline before
        // the double click.
        var editor = context.Render<BiosBaselineEditorPage>(p => p.Add(e => e.BaselineId, baseline!.Data!.Id));
        editor.WaitForElement("[data-testid=bios-editor-save]");
        await authorization.ClickTwiceAsync(() => editor.Find("[data-testid=bios-editor-save]").ClickAsync(new()));
        // Exactly one toast is not an error, so the save ran once and the two toasts from the
        // sends are errors.
        Assert.Single(toasts.Current, t => !t.IsError);
    }
}

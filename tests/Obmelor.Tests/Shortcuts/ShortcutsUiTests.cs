/*
 * Drives the shortcuts screens through the server's prerendered HTML. An admin creates a policy
 * with one Windows item, assigns it to a connected test agent, and the agent sends a state message
 * that marks the item failed. The test then fetches the policies summary, the shortcuts page and
 * the agent's shortcuts tab as admin and as viewer. It checks that the save control, the item's
 * device path and the request-status element show for the admin but not for the viewer.
 */
using Obmelor.Module.Shortcuts;
using Obmelor.Shared.Shortcuts;
using static Obmelor.Tests.Shortcuts.ShortcutsFactory;

namespace Obmelor.Tests.Shortcuts;

/// <summary>The Shortcuts page, summary card and agent tab as the server prerenders them.</summary>
public class ShortcutsUiTests : IClassFixture<ShortcutsFactory>
{
    private readonly ShortcutsFactory _factory;

    public ShortcutsUiTests(ShortcutsFactory factory) => _factory = factory;

    [Fact]
    public async Task Pages_ShowPoliciesItemsAndTheAgentsReport_PathsAndControlsByPermission()
    {
        var admin = await _factory.SignInAsync("admin");
        var viewer = await _factory.SignInAsync("viewer");
        var policy = await _factory.CreatePolicyAsync(admin, "Ui policy");
        var item = await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("Word"));
        await using var agent = await _factory.ConnectAgentAsync(hostname: "ui-shortcuts");
        await AssignAsync(admin, policy.Id, ShortcutTargetKind.Agent, agent.Id.ToString());
        // The report must name the item by the key ShortcutKeys builds from the policy and item
        // ids, because the tab renders that same key in data-key and the assertions look for it
        // there.
        var key = ShortcutKeys.Of(policy.Id, item.Id);
        // The report sets the item to Failed with a path and the detail NoFolder, and its applied
        // revision is one past the policy's. The tab check below expects the sentence about the
        // missing folder, not the raw detail.
        await agent.SendAsync(State(new ShortcutsStateReport
        {
            PolicyId = policy.Id, AppliedRevision = policy.Revision + 1,
            Items = [new() { ItemKey = key, State = ShortcutItemState.Failed, Path = @"C:\Users\Public\Desktop\Word.lnk", Detail = "NoFolder" }],
        }));

        // The summary card is read as viewer, so its link into the shortcuts page must appear even
        // without edit rights.
        var summary = await viewer.GetStringAsync("/policies");
        Assert.Contains("data-testid=\"shortcuts-policies-summary\"", summary);
        Assert.Contains("href=\"policies/shortcuts\"", summary);

        var page = await admin.GetStringAsync("/policies/shortcuts");
        Assert.Contains("data-testid=\"shortcuts-policies-tab\"", page);
        Assert.Contains("<td>Ui policy</td>", page);
        Assert.Contains("data-testid=\"shortcuts-policy-save\"", page);
        // The same page fetched as viewer still lists policies but must leave out the save
        // control.
        Assert.DoesNotContain("data-testid=\"shortcuts-policy-save\"", await viewer.GetStringAsync("/policies/shortcuts"));

        var tab = await admin.GetStringAsync($"/agents/{agent.Id}?tab=shortcuts");
        Assert.Contains($"data-key=\"{key}\" data-state=\"Failed\"", tab);
        Assert.Contains("The folder does not exist on this device.", tab);
        Assert.Contains(@"C:\Users\Public\Desktop\Word.lnk", tab);
        Assert.Contains("data-testid=\"shortcuts-request-status\"", tab);
        // The viewer still gets the item's row by its key, but neither the device path nor the
        // request-status element.
        var viewerTab = await viewer.GetStringAsync($"/agents/{agent.Id}?tab=shortcuts");
        Assert.Contains($"data-key=\"{key}\"", viewerTab);
        Assert.DoesNotContain(@"Desktop\Word.lnk", viewerTab);
        Assert.DoesNotContain("shortcuts-request-status", viewerTab);
    }
}

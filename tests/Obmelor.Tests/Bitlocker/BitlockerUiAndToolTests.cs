/*
 * Checks the BitLocker parts of the server's UI and its MCP tools. One theory fetches the agent
 * tab, policies page and policies summary over HTTP on each engine. It compares the summary
 * figures with counts read from the stores. One test renders the agent tab in bUnit on the shared
 * server's services to check that a Decrypt override needs the agent's hostname typed. One test
 * calls the override, effective-policy and reveal tools, including a refusal by permission.
 */
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Bitlocker;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;
using Obmelor.Tests.Ui;
using static Obmelor.Tests.Bitlocker.BitlockerTestData;

namespace Obmelor.Tests.Bitlocker;

/// <summary>The BitLocker tab, policies page and summary card in the server's UI, and the MCP tools not run elsewhere.</summary>
public class BitlockerUiAndToolTests : IClassFixture<LabTagFactory>
{
    private readonly LabTagFactory _factory;

    public BitlockerUiAndToolTests(LabTagFactory factory) => _factory = factory;

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Pages_ShowTheStoredVolumesKeysPolicies_AndTheSummaryCounts(string engine)
    {
        // Its own factory per engine, so the summary counts cover only this test's data.
        await using var factory = new ObmelorFactory(engine);
        await using var agent = await factory.ConnectAgentAsync(hostname: "bl-ui");
        await ReportAsync(factory, agent, Os());
        var protector = NewProtector();
        // The escrowed protector id is expected to appear on the agent's tab below.
        await agent.SendAsync(Escrow(false, ("C:", protector)));
        var store = factory.Services.GetRequiredService<IBitlockerPolicyStore>();
        await store.CreatePolicyAsync(new BitlockerPolicyRequest("UI policy", null, BitlockerEncryptionMethod.XtsAes256, BitlockerOsProtector.Tpm), "t");
        var sync = factory.Services.GetRequiredService<IBitlockerSyncStateStore>();
        await sync.UpsertAsync(new BitlockerSyncState(agent.Id, BitlockerSyncStatus.Drift, null, null, null, null, null));
        var admin = await factory.SignInAsync(UserRole.Admin);

        var tab = await admin.GetStringAsync($"/agents/{agent.Id}?tab=bitlocker");
        Assert.Contains("XtsAes256", tab);
        Assert.Contains(protector, tab);
        // The admin sees a Reveal button for the escrowed key.
        Assert.Contains(">Reveal</button>", tab);
        Assert.Contains("UI policy", await admin.GetStringAsync("/policies/bitlocker"));

        // Expected summary figures are read from the stores rather than fixed, and the closing "<"
        // below makes the number match exactly.
        var policies = (await store.GetPoliciesAsync()).Count;
        var drift = (await sync.GetFleetStatusAsync())!.SyncCounts[BitlockerSyncStatus.Drift];
        var summary = await admin.GetStringAsync("/policies");
        Assert.Contains($"data-testid=\"summary-policies\">{policies}<", summary);
        Assert.Contains($"data-testid=\"summary-drift\">{drift}<", summary);
    }

    [Fact]
    public async Task Tab_SetsDecrypt_OnlyWithTheAgentsHostnameTyped_AsRestRefuses()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-decrypt");
        await ReportAsync(_factory, agent, Os());
        // The scope supplies the server's services. The fallback provider lets the bUnit context
        // resolve anything it does not register itself from there.
        await using var scope = _factory.Services.CreateAsyncScope();
        await using var context = new BunitContext();
        // A fixed admin principal, while authorization decisions come from the server's own
        // IAuthorizationService.
        context.Services.AddSingleton<AuthenticationStateProvider>(new SignedIn(UserRole.Admin));
        context.Services.AddSingleton(scope.ServiceProvider.GetRequiredService<IAuthorizationService>());
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var tab = context.Render<BitlockerAgentTab>(p => p.Add(t => t.AgentId, agent.Id));
        var policies = _factory.Services.GetRequiredService<IBitlockerPolicyStore>();

        // WaitForElement holds until the tab has loaded and rendered the override select.
        tab.WaitForElement("select").Change(BitlockerOverrideMode.Decrypt.ToString());
        // A hostname other than the agent's makes the tab show WrongHostname and store no
        // override.
        tab.Find("[data-testid=bitlocker-confirm-hostname]").Change("pc-other");
        await tab.Find(".bitlocker-override button").ClickAsync(new());
        Assert.Contains(BitlockerOverrideRequest.WrongHostname, tab.Markup);
        Assert.Null(await policies.GetOverrideAsync(agent.Id));

        // Typing the agent's own hostname lets the same click store the Decrypt override.
        tab.Find("[data-testid=bitlocker-confirm-hostname]").Change("bl-decrypt");
        await tab.Find(".bitlocker-override button").ClickAsync(new());
        Assert.Equal(BitlockerOverrideMode.Decrypt, (await policies.GetOverrideAsync(agent.Id))?.Mode);
    }

    /// <summary>
    /// Authentication state provider that always returns the principal ShellTests.Principal builds
    /// for the given role.
    /// </summary>
    private sealed class SignedIn(UserRole role) : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync() => Task.FromResult(new AuthenticationState(ShellTests.Principal(role)));
    }

    [Fact]
    public async Task Tools_ShowTheEffectivePolicy_SetTheOverride_AndRevealAnEscrowedKey()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-tools");
        // The confirm argument is the agent's hostname.
        var set = await RunToolAsync(_factory, "bitlocker_set_override", new { agentId = agent.Id, mode = "Off", reason = "kiosk", confirm = "bl-tools" });
        Assert.Equal("Off", set.GetProperty("mode").GetString());
        var effective = await RunToolAsync(_factory, "bitlocker_effective_policy", new { agentId = agent.Id });
        // An Off override resolves to mode None with source Override.
        Assert.Equal(("None", "Override"), (effective.GetProperty("mode").GetString(), effective.GetProperty("source").GetString()));
        // Operators cannot set Decrypt; the tool error names the bitlocker.decrypt permission.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => RunToolAsync(_factory, "bitlocker_set_override",
            new { agentId = agent.Id, mode = "Decrypt", confirm = "bl-tools" }, UserRole.Operator));
        Assert.Contains("bitlocker.decrypt", refused.Message);

        var protector = NewProtector();
        var escrow = Escrow(false, ("C:", protector));
        await agent.SendAsync(escrow);
        var revealed = await RunToolAsync(_factory, "bitlocker_reveal_recovery_key",
            new { agentId = agent.Id, protectorId = protector, reason = "TICKET-7", confirm = "bl-tools" });
        // The revealed password is the one Escrow put in the message.
        Assert.Equal(Password, revealed.GetProperty("recoveryPassword").GetString());
    }
}

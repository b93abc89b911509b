using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bitlocker;
using Obmelor.Server.Services;
using Obmelor.Shared.Enums;
using static Obmelor.Tests.Bitlocker.BitlockerTestData;

namespace Obmelor.Tests.Bitlocker;

/// <summary>The tabs and the summary card rendered on the server's services, and the MCP tools not run elsewhere.</summary>
public class BitlockerUiAndToolTests : IClassFixture<BitlockerFactory>
{
    private readonly BitlockerFactory _factory;

    public BitlockerUiAndToolTests(BitlockerFactory factory) => _factory = factory;

    [Fact]
    public async Task Tabs_RenderTheStoredVolumesKeysPolicies_AndTheSummaryCounts()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-ui");
        await ReportAsync(_factory, agent, Os());
        var protector = NewProtector();
        await agent.SendAsync(Escrow(false, ("C:", protector)));
        var store = _factory.Services.GetRequiredService<IBitlockerPolicyStore>();
        await store.CreatePolicyAsync(new BitlockerPolicyRequest("UI policy", null, BitlockerEncryptionMethod.XtsAes256, BitlockerOsProtector.Tpm), "t");
        var sync = _factory.Services.GetRequiredService<IBitlockerSyncStateStore>();
        await sync.UpsertAsync(new BitlockerSyncState(agent.Id, BitlockerSyncStatus.Drift, null, null, null, null, null));

        var tab = await RenderAsync<BitlockerAgentTab>(new Dictionary<string, object?> { ["AgentId"] = agent.Id });
        Assert.Contains("XtsAes256", tab);
        Assert.Contains(protector, tab);
        Assert.Contains("Bitlocker.Tab.Reveal", tab);
        Assert.Contains("UI policy", await RenderAsync<BitlockerSettingsTab>([]));

        var policies = (await store.GetPoliciesAsync()).Count;
        var drift = (await sync.GetFleetStatusAsync())!.SyncCounts[BitlockerSyncStatus.Drift];
        var summary = await RenderAsync<BitlockerPoliciesSummary>([]);
        Assert.Contains($"data-testid=\"summary-policies\">{policies}<", summary);
        Assert.Contains($"data-testid=\"summary-drift\">{drift}<", summary);
    }

    [Fact]
    public async Task Tools_ShowTheEffectivePolicy_SetTheOverride_AndRevealAnEscrowedKey()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-tools");
        var set = await RunToolAsync(_factory, "bitlocker_set_override", new { agentId = agent.Id, mode = "Off", reason = "kiosk" });
        Assert.Equal("Off", set.GetProperty("Mode").GetString());
        var effective = await RunToolAsync(_factory, "bitlocker_effective_policy", new { agentId = agent.Id });
        Assert.Equal(("None", "Override"), (effective.GetProperty("Mode").GetString(), effective.GetProperty("Source").GetString()));
        await Assert.ThrowsAsync<ModuleMcpToolException>(() => RunToolAsync(_factory, "bitlocker_set_override", new { agentId = agent.Id, mode = "Decrypt" }));

        var protector = NewProtector();
        var escrow = Escrow(false, ("C:", protector));
        await agent.SendAsync(escrow);
        _factory.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = User(UserRole.Admin) };
        var revealed = await RunToolAsync(_factory, "bitlocker_reveal_recovery_key", new { agentId = agent.Id, protectorId = protector, reason = "TICKET-7" });
        Assert.Equal(Password, revealed.GetProperty("RecoveryPassword").GetString());
    }

    /// <summary>Renders a component as the Admin user, with the module's key names standing for the text.</summary>
    private async Task<string> RenderAsync<TComponent>(Dictionary<string, object?> parameters) where TComponent : IComponent
    {
        using var scope = _factory.Services.CreateScope();
        var services = new UiServices(scope.ServiceProvider);
        await using var renderer = new HtmlRenderer(services, services.GetRequiredService<ILoggerFactory>());
        return await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<TComponent>(ParameterView.FromDictionary(parameters))).ToHtmlString());
    }

    private sealed class UiServices(IServiceProvider inner) : IServiceProvider, ILocalizationService
    {
        private readonly AuthenticationStateProvider _auth = new Admin();

        public string this[string key] => key;

        public string Get(string key, params object?[] args) => key;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(ILocalizationService) ? this
            : serviceType == typeof(AuthenticationStateProvider) ? _auth
            : inner.GetService(serviceType);

        private sealed class Admin : AuthenticationStateProvider
        {
            public override Task<AuthenticationState> GetAuthenticationStateAsync() => Task.FromResult(new AuthenticationState(User(UserRole.Admin)));
        }
    }
}

using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;

namespace Obmelor.Tests.Server;

public class ModuleHostTests : IClassFixture<ModuleHostTests.GroupsFactory>
{
    public sealed class GroupsFactory : ObmelorFactory
    {
        protected override void AddSettings(IDictionary<string, string?> settings)
        {
            Group(settings, 0, "Collection", "berlin", "Berlin office", "Hostname", "ber-");
            Group(settings, 1, "Tag", "lab", "Lab machines", "Tags", "lab");
        }

        private static void Group(IDictionary<string, string?> settings, int i, string kind, string key, string name, string field, string value)
        {
            settings[$"Groups:{i}:Kind"] = kind;
            settings[$"Groups:{i}:Key"] = key;
            settings[$"Groups:{i}:Name"] = name;
            settings[$"Groups:{i}:Filters:0:Group"] = "ConnectionFields";
            settings[$"Groups:{i}:Filters:0:FieldPath"] = field;
            settings[$"Groups:{i}:Filters:0:Operator"] = "StartsWith";
            settings[$"Groups:{i}:Filters:0:Value"] = value;
        }
    }

    private readonly GroupsFactory _factory;
    private readonly IModuleHost _host;

    public ModuleHostTests(GroupsFactory factory)
    {
        _factory = factory;
        _host = factory.Services.GetRequiredService<IModuleHost>();
    }

    [Fact]
    public async Task Groups_FromConfiguration_ResolveTheirMembersByFilter()
    {
        await using var berlinLab = await _factory.ConnectAgentAsync(hostname: "ber-01", tags: ["lab", "floor2"]);
        await using var paris = await _factory.ConnectAgentAsync(hostname: "par-01", tags: ["office"]);

        Assert.Equal(
            [new ModuleAgentGroup(ModuleAgentGroupKind.Collection, "berlin", "Berlin office"), new ModuleAgentGroup(ModuleAgentGroupKind.Tag, "lab", "Lab machines")],
            await _host.GetAgentGroupsAsync());
        Assert.Equal([berlinLab.Id], await _host.GetAgentGroupMembersAsync(ModuleAgentGroupKind.Tag, "lab"));
        Assert.True(await _host.IsAgentInGroupAsync(ModuleAgentGroupKind.Collection, "berlin", berlinLab.Id));
        Assert.False(await _host.IsAgentInGroupAsync(ModuleAgentGroupKind.Collection, "berlin", paris.Id));

        // A key under the other kind is no group at all.
        Assert.Null(await _host.GetAgentGroupMembersAsync(ModuleAgentGroupKind.Collection, "lab"));
        Assert.Null(await _host.IsAgentInGroupAsync(ModuleAgentGroupKind.Tag, "berlin", berlinLab.Id));
    }

    [Theory]
    [InlineData("restart")]
    [InlineData("bios")]
    public void IsModuleBlocked_WithoutALicence(string moduleId) => Assert.True(_host.IsModuleBlocked(moduleId));

    [Fact]
    public async Task ProtectedSecret_ReadsBack_AndATamperedOneReadsAsNull()
    {
        var sealedText = await _host.ProtectSecretAsync("recovery-key");

        Assert.Equal("recovery-key", await _host.UnprotectSecretAsync(sealedText));
        var tampered = sealedText[..^4] + (sealedText[^4] == 'A' ? 'B' : 'A') + sealedText[^3..];
        Assert.Null(await _host.UnprotectSecretAsync(tampered));
    }

    [Fact]
    public async Task AuditEvent_Logged_IsFoundByAQuery()
    {
        var audit = _factory.Services.GetRequiredService<IAuditProvider>();
        var agentId = Guid.NewGuid();

        await audit.LogAsync(AuditEvent.AgentRegistered(agentId, "pc-audit"));

        var found = Assert.Single(await audit.QueryAsync(new AuditQueryFilter { AgentId = agentId }));
        Assert.Equal("pc-audit", found.AgentHostname);
    }

    [Fact]
    public async Task Watchers_GetTheirAgentsAndModuleWideUpdates_AndNothingAfterDisposal()
    {
        var notifier = _factory.Services.GetRequiredService<IModuleAgentNotifier>();
        var watcher = _factory.Services.GetRequiredService<IModuleAgentWatcher>();
        var mine = Guid.NewGuid();
        var seen = new List<ModuleAgentUpdate>();
        var watch = await watcher.WatchAsync(mine, u => { lock (seen) seen.Add(u); return Task.CompletedTask; });

        await notifier.NotifyAsync(Guid.NewGuid(), "power");
        await notifier.NotifyAsync(mine, "power");
        await notifier.NotifyModuleAsync("bios");
        await watch.DisposeAsync();
        await notifier.NotifyAsync(mine, "power");

        Assert.Equal([new ModuleAgentUpdate(mine, "power"), new ModuleAgentUpdate(Guid.Empty, "bios")], seen);
    }

    [Fact]
    public void Cron_ValidatesExpressions_AndListsWallClockFirings()
    {
        var cron = _factory.Services.GetRequiredService<IModuleCron>();

        Assert.False(cron.TryValidate("61 * * * *", out var why));
        Assert.NotEmpty(why);
        Assert.True(cron.TryValidate("0 3 * * *", out _));
        var from = new DateTime(2026, 3, 28, 3, 0, 0);
        Assert.Equal([from, from.AddDays(1)], cron.WallClockOccurrences("0 3 * * *", from, from.AddDays(5), 2));
    }
}

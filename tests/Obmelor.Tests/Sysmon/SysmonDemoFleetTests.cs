/*
 * Tests the demo fleet seeder, which gives Sysmon state to agents it treats as demo agents.
 * DemoFactory turns the demo setting on, connects a Windows and a Linux agent the seeder takes as
 * demo plus a third it does not, and waits until the Windows one is flagged. That run is cached,
 * so both tests share the same agents and one seeding. The tests read the status and revision
 * stores and the tables to confirm that demo state stays in memory, that the third agent is
 * untouched, and what a simulated deploy changes.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Sysmon;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Sysmon;

public class SysmonDemoFleetTests : IClassFixture<SysmonDemoFleetTests.DemoFactory>
{
    /// <summary>The server in Development with the demo fleet on, two demo agents and a real one.</summary>
    public sealed class DemoFactory : ObmelorFactory
    {
        /// <summary>
        /// Holding the Task rather than its result lets every caller await the one connect-and-seed
        /// run. While it is null no test has asked, and DisposeAsync has no agents to close.
        /// </summary>
        private Task<(TestAgent Windows, TestAgent Linux, TestAgent Real)>? _agents;

        protected override void AddSettings(IDictionary<string, string?> settings) =>
            settings[SysmonDemoFleet.ConfigKey] = "true";

        /// <summary>Connects the agents within the seeder's start delay and waits until it has seeded.</summary>
        public Task<(TestAgent Windows, TestAgent Linux, TestAgent Real)> SeededAsync() => _agents ??= ConnectAndSeedAsync();

        private async Task<(TestAgent, TestAgent, TestAgent)> ConnectAndSeedAsync()
        {
            var windows = await ConnectAgentAsync(hostname: "DEMO-WIN-01");
            var linux = await ConnectAgentAsync(hostname: "DEMO-LNX-01", operatingSystem: "Linux");
            var real = await ConnectAgentAsync(hostname: "ws-01");
            var demo = Services.GetRequiredService<SysmonDemoFleet>();
            // Polls for up to 30 seconds and checks only the Windows agent; the first test asserts
            // the Linux one itself.
            await WaitUntilAsync(() => Task.FromResult(demo.IsDemo(windows.Id)), TimeSpan.FromSeconds(30));
            return (windows, linux, real);
        }

        public override async ValueTask DisposeAsync()
        {
            // Awaits the cached run so the three agents are disposed before the base factory,
            // which hosts the server, is disposed.
            if (_agents is not null)
            {
                var (windows, linux, real) = await _agents;
                await windows.DisposeAsync();
                await linux.DisposeAsync();
                await real.DisposeAsync();
            }
            await base.DisposeAsync();
        }
    }

    private readonly DemoFactory _factory;

    public SysmonDemoFleetTests(DemoFactory factory) => _factory = factory;

    [Fact]
    public async Task Seeder_GivesDemoAgentsState_InMemory_AndLeavesTheRealAgentAlone()
    {
        var (windows, linux, real) = await _factory.SeededAsync();
        var demo = _factory.Services.GetRequiredService<SysmonDemoFleet>();
        var status = _factory.Services.GetRequiredService<SysmonStatusStore>();
        var revisions = _factory.Services.GetRequiredService<SysmonRevisionStore>();
        var db = _factory.Services.GetRequiredService<IModuleDb>();

        Assert.True(demo.IsDemo(linux.Id));
        Assert.False(demo.IsDemo(real.Id));
        // Both sides are ordered so the check does not depend on the order in which the two demo
        // agents connected.
        Assert.Equal(new[] { linux.Id, windows.Id }.Order(), demo.ConnectedIds.Order());
        Assert.True(status.Get(windows.Id)?.Report?.Installed);
        // The Linux demo agent carries the flag set with a null report, the same shape
        // MarkUnsupported leaves in the store tests. ReceivedAt is copied from the stored value
        // because the test cannot know when seeding ran.
        Assert.Equal(new SysmonAgentStatus(linux.Id, true, null, status.Get(linux.Id)!.ReceivedAt), status.Get(linux.Id));
        Assert.Null(status.Get(real.Id));
        // Demo state never reaches the tables.
        Assert.Empty(await db.QueryAsync<string>("SELECT AgentId FROM Mod_sysmon_AgentStatus", null));
        Assert.Empty(await db.QueryAsync<string>("SELECT AgentId FROM Mod_sysmon_AgentExpectations", null));

        // With no revision yet, the sample configuration was added, and it passes the rules.
        var baseline = Assert.Single(revisions.GetAll());
        Assert.Equal(("demo-fleet.xml", "demo", true), (baseline.Name, baseline.Source, baseline.Valid));
        // The stored expected hash must equal a fresh ComputeHash over the revision's content.
        Assert.Equal(baseline.ExpectedHash, SysmonConfigValidator.ComputeHash(revisions.GetContent(baseline.Id)!));
    }

    [Fact]
    public async Task SimulatedDeploy_ReportsTheHashForInstalledDemoAgents_Only()
    {
        var (windows, linux, real) = await _factory.SeededAsync();
        var status = _factory.Services.GetRequiredService<SysmonStatusStore>();
        var revisions = _factory.Services.GetRequiredService<SysmonRevisionStore>();
        var host = _factory.Services.GetRequiredService<IModuleHost>();
        var realReport = new SysmonStatusReport(true, "Sysmon64", null, "15.22", "4.91", true, "REAL", null, "4.91", null);
        // Gives the non-demo agent an installed report, so the test can show the deploy leaves it
        // as it was.
        status.SetReport(real.Id, realReport, DateTime.Now);
        // A second fleet over the same stores and notifier, with DeploySpread zero. It is seeded
        // with only the two demo agents and the first revision, yet the deploy below is also
        // passed the non-demo id.
        var fleet = new SysmonDemoFleet(status, revisions, _factory.Services.GetRequiredService<IModuleAgentNotifier>())
        {
            DeploySpread = TimeSpan.Zero,
        };
        fleet.Seed(await host.GetAgentsAsync([windows.Id, linux.Id]), revisions.GetAll()[0].Id);
        // TrySetResult lets later updates pass without throwing once the first one has completed
        // the source.
        var notified = new TaskCompletionSource<ModuleAgentUpdate>();
        await using var watch = await _factory.Services.GetRequiredService<IModuleAgentWatcher>()
            .WatchAsync(windows.Id, update => Task.FromResult(notified.TrySetResult(update)));

        await fleet.SimulateDeployAsync([windows.Id, linux.Id, real.Id], "DEPLOYED", CancellationToken.None);

        var landed = status.Get(windows.Id)!.Report!;
        Assert.Equal(("DEPLOYED", true, null), (landed.ConfigHash, landed.ConfigLoaded, landed.Error));
        Assert.Equal("sysmon", (await notified.Task.WaitAsync(TimeSpan.FromSeconds(10))).ModuleId);
        // Although all three ids were passed, the Linux agent keeps its null report and the
        // non-demo agent keeps the report set above.
        Assert.Null(status.Get(linux.Id)!.Report);
        Assert.Equal(realReport, status.Get(real.Id)!.Report);
    }
}

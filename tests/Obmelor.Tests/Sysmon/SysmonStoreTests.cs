/*
 * Runs the Sysmon migrations and both stores on each engine the factory offers. After connecting
 * one agent, it checks that the three migrations are recorded. It then adds two revisions of one
 * configuration and reads back their ids, sequences, hashes and content, records a deployment to
 * the agent, and sets and then overrides the agent's status.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Sysmon;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Sysmon;

public class SysmonStoreTests
{
    [Theory, MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Migrations_AndStores_RunOnTheEngine(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        await using var agent = await factory.ConnectAgentAsync(hostname: "ws-01");
        var db = factory.Services.GetRequiredService<IModuleDb>();
        var revisions = factory.Services.GetRequiredService<SysmonRevisionStore>();
        var status = factory.Services.GetRequiredService<SysmonStatusStore>();
        var content = Encoding.UTF8.GetBytes("<Sysmon schemaversion=\"4.90\"/>");

        Assert.Equal(["MOD_sysmon_001_Init", "MOD_sysmon_002_Configurations", "MOD_sysmon_003_Enforcement"],
            await db.QueryAsync<string>("SELECT Id FROM MigrationHistory WHERE Id LIKE 'MOD_sysmon_%' ORDER BY Id", null));

        // The Id column numbers itself only on SQLite; the store assigns ids on both engines.
        var first = await revisions.AddAsync("baseline.xml", "admin", content, null, Info(null));
        // The second add passes first.Id and the same name, and comes back as Sequence 2 of
        // ConfigurationId 1.
        var second = await revisions.AddAsync("baseline.xml", "admin", content, first.Id, Info("EXPECTED"));

        Assert.Equal((1, 1, 1), (first.Id, first.ConfigurationId, first.Sequence));
        Assert.Equal((2, 1, 2), (second.Id, second.ConfigurationId, second.Sequence));
        // With a null hash in the info the store computes the expected hash from the content; the
        // given hash in the second add is kept as is.
        Assert.Equal(SysmonConfigValidator.ComputeHash(content), first.ExpectedHash);
        Assert.Equal("EXPECTED", second.ExpectedHash);
        Assert.Equal(content, revisions.GetContent(second.Id));
        // Id 3 was never added, so the lookup yields null.
        Assert.Null(revisions.GetContent(3));
        // One row serves both revisions, named from the info's "baseline" rather than the file
        // name.
        Assert.Equal(["baseline"], await db.QueryAsync<string>("SELECT Name FROM Mod_sysmon_Configurations", null));

        revisions.RecordDeployment(second.Id, [agent.Id], "admin");
        // The deployment records the second revision's expected hash for the agent, not a hash of
        // its content.
        Assert.Equal(["EXPECTED"], await db.QueryAsync<string>("SELECT Hash FROM Mod_sysmon_AgentExpectations", null));

        var report = new SysmonStatusReport(true, "Sysmon64", @"C:\Windows\Sysmon64.exe", "15.15", "4.90", true, "ABC",
            @"C:\sysmon.xml", "4.90", null);
        status.SetReport(agent.Id, report, new DateTime(2026, 9, 24, 8, 30, 0));
        Assert.Equal(new SysmonAgentStatus(agent.Id, false, report, new DateTime(2026, 9, 24, 8, 30, 0)), status.Get(agent.Id));
        // MarkUnsupported replaces the stored report with null and sets the flag and the new time.
        status.MarkUnsupported(agent.Id, new DateTime(2026, 9, 24, 9, 0, 0));
        Assert.Equal(new SysmonAgentStatus(agent.Id, true, null, new DateTime(2026, 9, 24, 9, 0, 0)), status.Get(agent.Id));
    }

    /// <summary>
    /// Every revision shares the name, schema 4.90, a valid result and no errors; only the hash
    /// varies.
    /// </summary>
    private static SysmonRevisionInfo Info(string? hash) => new("baseline", null, "upload", "4.90", true, [], hash);
}

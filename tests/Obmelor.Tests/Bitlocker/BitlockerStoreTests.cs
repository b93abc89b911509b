/*
 * Writes to and reads back from each BitLocker store on every database engine that
 * ObmelorFactory.Engines lists. Each engine run gets a new factory, so counts such as the one
 * fleet sync total start from an empty database. A status report first seeds the volume store. The
 * test then stores policies, assignments, a reorder and an override, followed by settings, a sync
 * state, a policy PIN and a protect operation, and checks each through its read method.
 */
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Bitlocker;
using Obmelor.Tests.Server;
using static Obmelor.Tests.Bitlocker.BitlockerTestData;

namespace Obmelor.Tests.Bitlocker;

/// <summary>The module's migrations and stores on each engine.</summary>
public class BitlockerStoreTests
{
    [Theory, MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Stores_WriteAndReadBack_OnEachEngine(string engine)
    {
        // A separate factory per engine, disposed at the end of the run, rather than a shared
        // fixture.
        await using var factory = new ObmelorFactory(engine);
        await using var agent = await factory.ConnectAgentAsync(hostname: "bl-engine");
        // ReportAsync waits until the volume row is stored, which the final assertion reads.
        await ReportAsync(factory, agent, Os());
        var services = factory.Services;

        var policies = services.GetRequiredService<IBitlockerPolicyStore>();
        var a = await policies.CreatePolicyAsync(new BitlockerPolicyRequest("A", "d", BitlockerEncryptionMethod.XtsAes128, BitlockerOsProtector.TpmPin), "t");
        var b = await policies.CreatePolicyAsync(new BitlockerPolicyRequest("B", null, BitlockerEncryptionMethod.XtsAes256, BitlockerOsProtector.Tpm), "t");
        var first = (await policies.AddAssignmentAsync(new BitlockerAssignmentRequest(a.Id, BitlockerTargetKind.Agent, agent.Id.ToString()), "t"))!;
        var second = (await policies.AddAssignmentAsync(new BitlockerAssignmentRequest(b.Id, BitlockerTargetKind.Collection, "x"), "t"))!;
        Assert.True(await policies.ReorderAsync(new BitlockerReorderRequest([second.Id, first.Id]), "t"));
        // GetAssignmentsAsync returns assignments in the reordered priority order: second, then
        // first.
        Assert.Equal([second.Id, first.Id], (await policies.GetAssignmentsAsync()).Select(x => x.Id));
        await policies.SetOverrideAsync(agent.Id, BitlockerOverrideMode.On, "r", "t");
        Assert.Equal(BitlockerOverrideMode.On, (await policies.GetOverrideAsync(agent.Id))!.Mode);

        var settings = services.GetRequiredService<IBitlockerSettingsStore>();
        // A fresh database starts with enforcement off.
        Assert.False((await settings.GetAsync()).EnforcementEnabled);
        await settings.SaveAsync(new BitlockerSettings(true, true, 90, a.Id.ToString(), null), "t");
        Assert.Equal(90, (await settings.GetAsync()).RotationDays);
        // RotationDays of 0 is refused by SaveAsync with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.SaveAsync(new BitlockerSettings(true, RotationDays: 0), "t"));

        var sync = services.GetRequiredService<IBitlockerSyncStateStore>();
        await sync.UpsertAsync(new BitlockerSyncState(agent.Id, BitlockerSyncStatus.InSync, null, "h", DateTime.Now, null, "c"));
        // Exactly 1, because this agent's row is the only sync state in the new database.
        Assert.Equal(1, (await sync.GetFleetStatusAsync())!.SyncCounts[BitlockerSyncStatus.InSync]);

        var pins = services.GetRequiredService<IBitlockerPinStore>();
        Assert.True(await pins.SetPolicyPinAsync(a.Id, "enc", "t", DateTime.Now));
        // The PIN setter's name is read back through the policy as PinSetBy.
        Assert.Equal("t", (await policies.GetPolicyAsync(a.Id))!.PinSetBy);

        var ops = services.GetRequiredService<IBitlockerProtectOpStore>();
        // Op builds the operation record, and `with` sets EncryptPercent to 12.5 so the
        // running-operations query can be checked for that value.
        await ops.UpsertAsync(BitlockerEncryptAndManage.Op(agent.Id, "t", "Ready", DateTime.Now) with { EncryptPercent = 12.5 });
        Assert.Equal(12.5, Assert.Single(await ops.GetRunningAsync(BitlockerProtectOp.EncryptKind)).EncryptPercent);
        Assert.Equal(BitlockerVolumeType.OperatingSystem, (await services.GetRequiredService<IBitlockerVolumeStore>().GetAsync(agent.Id, default)).Volumes[0].Status.VolumeType);
    }
}

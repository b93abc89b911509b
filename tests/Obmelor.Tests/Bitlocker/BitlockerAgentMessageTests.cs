using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bitlocker;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;
using static Obmelor.Tests.Bitlocker.BitlockerTestData;

namespace Obmelor.Tests.Bitlocker;

/// <summary>The agent's BitLocker messages through the running server: status, escrow, apply-result, rotate-result.</summary>
public class BitlockerAgentMessageTests : IClassFixture<BitlockerFactory>
{
    private readonly BitlockerFactory _factory;

    public BitlockerAgentMessageTests(BitlockerFactory factory) => _factory = factory;

    [Fact]
    public async Task Status_IsAskedOnConnect_Stored_ShownOverRestAndMcp_AndAnErrorKeepsTheVolumes()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-status");
        await agent.WaitForMessageAsync(m => m.ModuleId == "bitlocker" && m.Type == "status");

        await ReportAsync(_factory, agent, Os());
        var viewer = await _factory.SignInAsync(UserRole.Viewer);
        var rest = await DataAsync(await viewer.GetAsync($"/api/bitlocker/agents/{agent.Id}/volumes"));
        Assert.Equal("FullyEncrypted", rest.GetProperty("volumes")[0].GetProperty("status").GetProperty("conversionStatus").GetString());
        var tool = await RunToolAsync(_factory, "bitlocker_volumes", new { agentId = agent.Id });
        Assert.Equal("C:", tool.GetProperty("volumes")[0].GetProperty("status").GetProperty("mountPoint").GetString());

        await agent.SendAsync(new ModuleMessage("bitlocker", "status", "s-err", """{"volumes":[],"error":"WMI\u001b failed"}"""));
        var store = _factory.Services.GetRequiredService<IBitlockerVolumeStore>();
        await ObmelorFactory.WaitUntilAsync(async () => (await store.GetAsync(agent.Id, default)).LastError is not null);
        var view = await store.GetAsync(agent.Id, default);
        Assert.Equal("WMI  failed", view.LastError!.Error);
        Assert.Single(view.Volumes);
    }

    [Fact]
    public async Task Escrow_IsStoredEncrypted_Acked_AndACompletePassReconciles()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-escrow");
        string c = NewProtector(), d = NewProtector();
        var first = Escrow(true, ("C:", c), ("D:", d));
        await agent.SendAsync(first);
        var ack = await agent.WaitForMessageAsync(m => m.Type == "escrow-ack" && m.CorrelationId == first.CorrelationId);
        Assert.Contains(c, ack.JsonPayload);
        Assert.Contains(d, ack.JsonPayload);
        var keys = _factory.Services.GetRequiredService<IBitlockerRecoveryKeyStore>();
        Assert.NotEqual(Password, await keys.GetEncryptedPasswordAsync(agent.Id, c, default));

        // Stamps are to the second: the next pass must come a second later for its reconcile to see the old row.
        await Task.Delay(1100);
        string c2 = NewProtector();
        var second = Escrow(true, ("C:", c2), ("D:", d));
        await agent.SendAsync(second);
        await agent.WaitForMessageAsync(m => m.Type == "escrow-ack" && m.CorrelationId == second.CorrelationId);
        Assert.Equal([c2, d], (await keys.GetKeysAsync(agent.Id, default)).Select(k => k.ProtectorId));
    }

    [Fact]
    public async Task ApplyResult_SettlesTheAwaitedApply_AndIgnoresAStaleOne()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-apply");
        var sync = _factory.Services.GetRequiredService<IBitlockerSyncStateStore>();
        await sync.UpsertAsync(new BitlockerSyncState(agent.Id, BitlockerSyncStatus.Applying, null, "h", DateTime.Now, null, "apply-1"));

        await agent.SendAsync(new ModuleMessage("bitlocker", "apply-result", "apply-0", """{"success":true}"""));
        Assert.Equal(BitlockerSyncStatus.Applying, (await sync.GetAsync(agent.Id))!.Status);
        await agent.SendAsync(new ModuleMessage("bitlocker", "apply-result", "apply-1", """{"success":false,"error":"TPM not owned"}"""));
        var state = (await sync.GetAsync(agent.Id))!;
        Assert.Equal((BitlockerSyncStatus.Failed, "TPM not owned"), (state.Status, state.Detail));

        var audit = _factory.Services.GetRequiredService<IAuditProvider>();
        var logged = await audit.QueryAsync(new AuditQueryFilter { AgentId = agent.Id });
        Assert.Contains(logged, e => e.EventType == BitlockerAuditEvents.EnforcementFailed);
    }

    [Fact]
    public async Task RotateResult_RetiresTheOldKeyOnlyOnceTheNewOneIsStored()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-rotate");
        string old = NewProtector(), fresh = NewProtector(), orphan = NewProtector();
        var escrow = Escrow(false, ("C:", old));
        await agent.SendAsync(escrow);
        await agent.SendAsync(Escrow(false, ("C:", fresh)));

        await agent.SendAsync(new ModuleMessage("bitlocker", "rotate-result", "rotate-1",
            $$"""{"rotated":[{"oldProtectorId":"{{old}}","newProtectorId":"{{fresh}}"}]}"""));
        var keys = _factory.Services.GetRequiredService<IBitlockerRecoveryKeyStore>();
        Assert.Equal([fresh], (await keys.GetKeysAsync(agent.Id, default)).Select(k => k.ProtectorId));

        await agent.SendAsync(new ModuleMessage("bitlocker", "rotate-result", "rotate-2",
            $$"""{"rotated":[{"oldProtectorId":"{{fresh}}","newProtectorId":"{{orphan}}"}]}"""));
        Assert.Equal([fresh], (await keys.GetKeysAsync(agent.Id, default)).Select(k => k.ProtectorId));
    }
}

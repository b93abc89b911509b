using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Bitlocker;
using Obmelor.Shared.Enums;
using static Obmelor.Tests.Bitlocker.BitlockerTestData;

namespace Obmelor.Tests.Bitlocker;

/// <summary>
/// Apply, protect and encrypt stop at the licence check, which no licence passes here; what they build behind it
/// (the apply payload, the sync rule, the op rows) is tested on its own, as are rotation and compliance.
/// </summary>
public class BitlockerEnforcementTests : IClassFixture<BitlockerFactory>
{
    private readonly BitlockerFactory _factory;

    public BitlockerEnforcementTests(BitlockerFactory factory) => _factory = factory;

    private static BitlockerPolicy Policy(BitlockerOsProtector protector = BitlockerOsProtector.Tpm, bool autoProtect = true) =>
        new(7, "P", null, true, BitlockerEncryptionMethod.XtsAes256, false, protector, true, autoProtect, "t", DateTime.Now, null, null, null, null);

    private static BitlockerVolume Volume(BitlockerVolumeStatusDto status) => new(Guid.Empty, status, DateTime.Now);

    [Fact]
    public async Task ApplyProtectAndEncrypt_AnswerNotLicensed_AndSendNothing()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-licence");
        await ReportAsync(_factory, agent, Os(conversion: "FullyDecrypted", protection: "Off"));
        var client = await _factory.SignInAsync(UserRole.Operator);

        Assert.Equal("NotLicensed", (await DataAsync(await client.PostAsync($"/api/bitlocker/agents/{agent.Id}/apply", null))).GetString());
        Assert.Equal("NotLicensed", (await RunToolAsync(_factory, "bitlocker_apply", new { agentId = agent.Id, confirm = "bl-licence" })).GetProperty("outcome").GetString());
        foreach (var path in new[] { "protect", "encrypt" })
        {
            var response = await client.PostAsJsonAsync($"/api/bitlocker/agents/{agent.Id}/{path}", new { policyId = (long?)null });
            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
            Assert.Contains("NotLicensed", await response.Content.ReadAsStringAsync());
            Assert.Equal("NotLicensed", (await RunToolAsync(_factory, $"bitlocker_{path}_and_manage", new { agentId = agent.Id, confirm = "bl-licence" })).GetProperty("outcome").GetString());
        }
        using var scope = _factory.Services.CreateScope();
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<IBitlockerEnforcement>().ReevaluateFleetAsync(default));
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<IBitlockerRotation>().RotateDueAsync(default));
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<IBitlockerProtectAndManage>().RunAutoAsync(default));
        Assert.DoesNotContain(agent.Received, m => m.Type is "apply" or "protect" or "encrypt" or "rotate");
    }

    [Fact]
    public void ApplyPayload_CarriesThePolicy_HashesWithoutThePin_AndTheSyncRuleReadsTheSystemVolume()
    {
        var encrypt = BitlockerEnforcement.Desired(new BitlockerEffectivePolicy(BitlockerEffectiveMode.Encrypt, Policy(), BitlockerPolicySource.Assignment, null));
        Assert.Equal(new BitlockerApplyRequest(BitlockerEffectiveMode.Encrypt, BitlockerEncryptionMethod.XtsAes256, false, BitlockerOsProtector.Tpm, true), encrypt);
        Assert.Equal(BitlockerWire.Hash(encrypt), BitlockerWire.Hash(encrypt with { Pin = "123456" }));
        var decrypt = BitlockerEnforcement.Desired(new BitlockerEffectivePolicy(BitlockerEffectiveMode.Decrypt, Policy(), BitlockerPolicySource.Override, null));
        Assert.Equal(new BitlockerApplyRequest(BitlockerEffectiveMode.Decrypt), decrypt);

        Assert.True(BitlockerEnforcement.InSync(encrypt, [Volume(Os())]));
        Assert.False(BitlockerEnforcement.InSync(encrypt, [Volume(Os(method: "XtsAes128"))]));
        Assert.False(BitlockerEnforcement.InSync(encrypt, [Volume(Os(protection: "Off"))]));
        Assert.False(BitlockerEnforcement.InSync(encrypt with { OsProtector = BitlockerOsProtector.TpmPin }, [Volume(Os())]));
        Assert.True(BitlockerEnforcement.InSync(decrypt, [Volume(Os(conversion: "DecryptionInProgress"))]));
        Assert.False(BitlockerEnforcement.InSync(decrypt, [Volume(Os())]));
    }

    [Fact]
    public void ProtectAndEncrypt_Blockers_OpRows_AndProgress()
    {
        var unprotected = new[] { Volume(Os(protection: "Off")) };
        var decrypted = new[] { Volume(Os(conversion: "FullyDecrypted", protection: "Off")) };
        string protect = BitlockerProtectOp.ProtectKind, encrypt = BitlockerProtectOp.EncryptKind;
        Assert.Null(BitlockerProtectFlow.Blocker(protect, true, unprotected, Policy(), null));
        Assert.Equal(BitlockerProtectOutcome.NotWindows, BitlockerProtectFlow.Blocker(protect, false, unprotected, Policy(), null));
        Assert.Equal(BitlockerProtectOutcome.NoInventory, BitlockerProtectFlow.Blocker(protect, true, [], Policy(), null));
        Assert.Equal(BitlockerProtectOutcome.NotNeeded, BitlockerProtectFlow.Blocker(protect, true, [Volume(Os())], Policy(), null));
        Assert.Equal(BitlockerProtectOutcome.NoPolicy, BitlockerProtectFlow.Blocker(protect, true, unprotected, null, null));
        Assert.Null(BitlockerProtectFlow.Blocker(encrypt, true, decrypted, Policy(), null));
        Assert.Equal(BitlockerProtectOutcome.NotCapable, BitlockerProtectFlow.Blocker(encrypt, true,
            [Volume(Os(conversion: "FullyDecrypted", readiness: BitlockerReadiness.NotReady))], Policy(), null));

        var now = DateTime.Now;
        var op = BitlockerProtectAndManage.Op(Guid.NewGuid(), Policy(), "auto", auto: true, null, "Ready", now);
        Assert.Equal((BitlockerProtectOp.AwaitingEscrow, "P", true), (op.State, op.AutoPolicy, op.Running));
        Assert.Equal(BitlockerProtectOutcome.InFlight, BitlockerProtectFlow.Blocker(protect, true, unprotected, Policy(), op));
        var failed = BitlockerProtectAndManage.Failed(BitlockerProtectAndManage.Failed(op, "x", now), "x", now);
        Assert.Equal((2, now.AddHours(4)), (failed.AutoFailures, failed.NextAutoAt));
        Assert.Equal(0, BitlockerProtectAndManage.Op(op.AgentId, Policy(), "u", auto: false, failed, null, now).AutoFailures);

        var encrypting = BitlockerEncryptAndManage.Op(op.AgentId, "u", "Ready", now);
        var moving = BitlockerEncryptAndManage.Progress(encrypting, Os(conversion: "EncryptionInProgress") with { EncryptionPercentage = 40 }, now);
        Assert.Equal((40d, now), (moving.EncryptPercent!.Value, moving.EncryptingSince!.Value));
        Assert.Equal(BitlockerProtectOp.Done, BitlockerEncryptAndManage.Progress(moving, Os(), now).State);
        Assert.Equal(BitlockerProtectOp.Failed, BitlockerEncryptAndManage.Progress(moving, null, now.AddHours(1)).State);
    }

    [Theory]
    [InlineData(30, 30, true)]
    [InlineData(29, 30, false)]
    [InlineData(1, 1, true)]
    public void Rotation_IsDueAfterTheIntervalInDays(int daysAgo, int interval, bool due)
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0);
        Assert.Equal(due, BitlockerRotation.IsDue(now.AddDays(-daysAgo), interval, now));
    }

    [Fact]
    public void RotationEscrow_IsClaimedOnce_WithAKeyForEveryRotatedProtector()
    {
        var correlations = new BitlockerRotationCorrelations();
        var agent = Guid.NewGuid();
        var now = DateTime.Now;
        correlations.Register(agent, "rotate-1", 2, now);
        Assert.False(correlations.TryClaimEscrow(agent, "rotate-1", now, ["a"]));
        Assert.True(correlations.TryClaimEscrow(agent, "rotate-1", now, ["a", "b"]));
        Assert.False(correlations.TryClaimEscrow(agent, "rotate-1", now, ["a", "b"]));
        correlations.Register(agent, "rotate-2", 1, now);
        Assert.False(correlations.TryClaimEscrow(agent, "rotate-2", now + BitlockerRotationCorrelations.Lifetime + TimeSpan.FromSeconds(1), ["a"]));
    }

    [Fact]
    public async Task Compliance_CountsProtectedSystemVolumesMatchingTheBaseline()
    {
        Assert.True(BitlockerCompliance.IsCompliant([Volume(Os())], Policy()));
        Assert.False(BitlockerCompliance.IsCompliant([Volume(Os(method: "XtsAes128"))], Policy()));
        Assert.True(BitlockerCompliance.IsCompliant([Volume(Os(method: "XtsAes128"))], null));
        Assert.False(BitlockerCompliance.IsCompliant([Volume(Os(protection: "Off"))], null));

        await using var good = await _factory.ConnectAgentAsync(hostname: "bl-good");
        await using var bad = await _factory.ConnectAgentAsync(hostname: "bl-bad");
        await ReportAsync(_factory, good, Os());
        await ReportAsync(_factory, bad, Os(protection: "Off"));
        using var scope = _factory.Services.CreateScope();
        var report = await scope.ServiceProvider.GetRequiredService<IBitlockerCompliance>().GetAsync();
        Assert.Contains(bad.Id, report.NonCompliant);
        Assert.DoesNotContain(good.Id, report.NonCompliant);
        var fleet = await RunToolAsync(_factory, "bitlocker_fleet_status", new { });
        Assert.Equal(report.Total, fleet.GetProperty("compliance").GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Pin_SetByAManager_RevealedWithThePermissionOnly_AndAudited()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-pin");
        var manager = await _factory.SignInAsync(UserRole.Operator);
        var admin = await _factory.SignInAsync(UserRole.Admin);
        var path = $"/api/bitlocker/agents/{agent.Id}/pin";
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PutAsJsonAsync(path, new { pin = "12a4" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.PutAsJsonAsync(path, new { pin = "246810" })).StatusCode);

        Assert.Equal(HttpStatusCode.Forbidden, (await manager.PostAsync(path + "/reveal", null)).StatusCode);
        Assert.Equal("246810", (await DataAsync(await admin.PostAsync(path + "/reveal", null))).GetString());
        var audit = _factory.Services.GetRequiredService<IAuditProvider>();
        Assert.Contains(await audit.QueryAsync(new AuditQueryFilter { AgentId = agent.Id }), e => e.EventType == BitlockerAuditEvents.PinRevealed);
    }
}

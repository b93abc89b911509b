using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bitlocker;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.FileVault;

/// <summary>
/// The audited reveals of both modules against an audit trail that records or refuses: no audit
/// row, no key.
/// </summary>
public class RevealAuditTests : IClassFixture<RevealAuditTests.AuditFactory>
{
    /// <summary>Keeps the events in memory; throws on every write while <see cref="Fail"/> is set.</summary>
    public sealed class RecordingAudit : AuditProviderBase
    {
        /// <summary>
        /// Query and count ignore the filter and return every event; the tests filter what they
        /// read.
        /// </summary>
        public ConcurrentQueue<AuditEvent> Events { get; } = new();
        public bool Fail { get; set; }
        public override string ProviderName => "recording";

        public override Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
        {
            if (Fail)
                throw new IOException("audit trail unavailable");
            Events.Enqueue(auditEvent);
            return Task.CompletedTask;
        }

        public override Task<IEnumerable<AuditEvent>> QueryAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default) =>
            Task.FromResult<IEnumerable<AuditEvent>>(Events.ToList());

        public override Task<long> CountAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default) =>
            Task.FromResult((long)Events.Count);
    }

    public sealed class AuditFactory : ObmelorFactory
    {
        public RecordingAudit Audit { get; } = new();

        /// <summary>
        /// The one instance the server writes to is the one the tests read.
        /// </summary>
        protected override void ConfigureServices(IServiceCollection services) => services.AddSingleton<IAuditProvider>(Audit);
    }

    private const string Password = "111111-222222-333333-444444-555555-666666-777777-888888";
    private const string ProtectorId = "{0B5C3A11-1111-2222-3333-444455556666}";

    private readonly AuditFactory _factory;

    public RevealAuditTests(AuditFactory factory)
    {
        _factory = factory;
        // xUnit makes a new instance per test while the fixture is shared, so a Fail left set by
        // an earlier test is cleared here.
        _factory.Audit.Fail = false;
    }

    /// <summary>
    /// The name is the lower-cased role, e.g. "admin", which the audit rows are checked against.
    /// </summary>
    private static ClaimsPrincipal User(UserRole role) => new(new ClaimsIdentity(
        [new Claim(ClaimTypes.Name, role.ToString().ToLowerInvariant()), new Claim(ClaimTypes.Role, role.ToString())], "test"));

    [Fact]
    public async Task FileVaultReveal_WhenTheAuditCannotBeWritten_WithholdsTheKey()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-audit", operatingSystem: "MacOs");
        Assert.True(await FileVaultTests.EscrowAsync(mac, FileVaultTests.Key));
        using var admin = await _factory.SignInAsync(UserRole.Admin);
        _factory.Audit.Fail = true;

        var response = await admin.PostAsJsonAsync($"api/filevault/agents/{mac.Id}/reveal", new { reason = "TCK-9" });

        // Without an audit row the request fails and the body holds no key.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.DoesNotContain(FileVaultTests.Key, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task BitlockerReveal_ChecksPermissionReasonAndProtector_AndAuditsBeforeReturningTheKey()
    {
        await using var pc = await _factory.ConnectAgentAsync(hostname: "pc-reveal");
        using var scope = _factory.Services.CreateScope();
        var host = scope.ServiceProvider.GetRequiredService<IModuleHost>();
        // Saved straight into the store with the host's protection, as an escrow would leave it.
        await scope.ServiceProvider.GetRequiredService<IBitlockerRecoveryKeyStore>().SaveEscrowAsync(pc.Id,
            [new BitlockerEncryptedKey("C:", ProtectorId, await host.ProtectSecretAsync(Password))], DateTime.UtcNow, CancellationToken.None);
        var service = scope.ServiceProvider.GetRequiredService<IBitlockerService>();
        // The caller's case and braces do not matter.
        string asTyped = ProtectorId.Trim('{', '}').ToLowerInvariant();

        Assert.Equal(BitlockerRevealOutcome.Forbidden, (await service.RevealAsync(pc.Id, asTyped, "TCK-2", User(UserRole.Operator), default)).Outcome);
        // "ab" is too short to count as a reason.
        Assert.Equal(BitlockerRevealOutcome.ReasonRequired, (await service.RevealAsync(pc.Id, asTyped, "ab", User(UserRole.Admin), default)).Outcome);
        Assert.Equal(BitlockerRevealOutcome.NotFound, (await service.RevealAsync(pc.Id, Guid.NewGuid().ToString(), "TCK-2", User(UserRole.Admin), default)).Outcome);

        var result = await service.RevealAsync(pc.Id, asTyped, "TCK-2", User(UserRole.Admin), default);

        // The key comes back under the protector id as stored, not as typed.
        Assert.Equal(new BitlockerRevealedKey(pc.Id, "C:", ProtectorId, Password), result.Key);
        var revealed = Assert.Single(_factory.Audit.Events, e => e.EventType == "bitlocker.key-revealed");
        Assert.Equal(("admin", ProtectorId, "pc-reveal"), (revealed.Username, revealed.ResourceId, revealed.AgentHostname));
        Assert.Contains("TCK-2", revealed.Metadata);
        // Each refusal is audited, in the order it happened.
        Assert.Equal(["Forbidden", "ReasonRequired", "NotFound"],
            _factory.Audit.Events.Where(e => e.EventType == "bitlocker.key-reveal-failed").Select(e => e.ErrorMessage));

        _factory.Audit.Fail = true;
        // With the audit failing the result is AuditFailed and carries no key.
        Assert.Equal(new BitlockerRevealResult(BitlockerRevealOutcome.AuditFailed), await service.RevealAsync(pc.Id, asTyped, "TCK-3", User(UserRole.Admin), default));
    }
}

/*
 * Checks the fan-out provider, which writes each event to its primary and to every secondary. It
 * must carry on past a secondary that throws, and it must answer queries and counts from the
 * primary alone. Each file provider gets its own folder under a root made for each test instance,
 * with BufferSize 1 so that every LogAsync is written at once.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Obmelor.Audit.Abstractions;
using Obmelor.Audit.File;

namespace Obmelor.Tests.Audit;

public class MultiAuditProviderTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "obmelor-multi-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<FileAuditProvider> OpenAsync(string name)
    {
        var provider = new FileAuditProvider();
        await provider.InitializeAsync(new Dictionary<string, string> { ["Directory"] = Path.Combine(_root, name), ["BufferSize"] = "1" });
        return provider;
    }

    [Fact]
    public async Task LogAsync_ReachesEverySecondary_WhenOneFails_AndQueriesAskThePrimary()
    {
        var primary = await OpenAsync("primary");
        var secondary = await OpenAsync("secondary");
        // Never initialized, so every call on it throws.
        var failing = new FileAuditProvider();
        // This event goes only to the secondary, before the multi provider exists. The multi
        // provider then counts one while the secondary counts two, which shows queries do not read
        // the secondaries.
        await secondary.LogAsync(AuditEvent.Logout("earlier", "127.0.0.1"));

        await using var multi = new MultiAuditProvider(primary, [failing, secondary], NullLogger<MultiAuditProvider>.Instance);
        await multi.LogAsync(AuditEvent.LoginAttempt("alice", "127.0.0.1", success: true));
        await multi.FlushAsync();

        // The name joins the primary's name and each secondary's name in order, including the
        // failing provider.
        Assert.Equal("Multi(File+File+File)", multi.ProviderName);
        Assert.Equal(1, await multi.CountAsync(new AuditQueryFilter()));
        Assert.Equal("alice", Assert.Single(await multi.QueryAsync(new AuditQueryFilter())).Username);
        Assert.Equal(2, await secondary.CountAsync(new AuditQueryFilter()));
    }
}

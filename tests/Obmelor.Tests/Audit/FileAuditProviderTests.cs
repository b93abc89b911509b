/*
 * Exercises the file-backed audit provider against a temporary folder created for each test
 * instance and deleted again by Dispose. Events land as one JSON line each in a day file named
 * after the local date. Writes are held in a buffer that is written out when it reaches
 * BufferSize, on a batch, on FlushAsync and on dispose. SeededAsync lays down four events spread
 * over three days, so the search syntax and the date, type, severity and paging filters can be
 * checked. Every filter is asserted to give the same number from QueryAsync as from CountAsync.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Audit.File;

namespace Obmelor.Tests.Audit;

public class FileAuditProviderTests : IDisposable
{
    /// <summary>
    /// A GUID suffix in N format gives each test instance its own folder, so tests never read each
    /// other's day files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obmelor-audit-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Opens a provider on this instance's folder, with a buffer size each test can choose.
    /// </summary>
    private async Task<FileAuditProvider> OpenAsync(int bufferSize = 100)
    {
        var provider = new FileAuditProvider();
        await provider.InitializeAsync(new Dictionary<string, string>
        {
            ["Directory"] = _dir,
            ["BufferSize"] = bufferSize.ToString()
        });
        return provider;
    }

    private static AuditEvent Event(string type, string description, DateTime timestamp, AuditSeverity severity = AuditSeverity.Information, string? user = null) =>
        new() { EventType = type, Description = description, Timestamp = timestamp, Severity = severity, Username = user, IpAddress = "127.0.0.1" };

    /// <summary>Seeds today, three days ago and twenty days ago, all flushed by the batch.</summary>
    private async Task<FileAuditProvider> SeededAsync()
    {
        var provider = await OpenAsync();
        // The two login events take their own timestamps from the factory. With the two back-dated
        // events, the seed covers today, three days ago and twenty days ago.
        var now = DateTime.Now;
        await provider.LogBatchAsync(
        [
            AuditEvent.LoginAttempt("alice", "127.0.0.1", success: true),
            AuditEvent.LoginAttempt("bob", "::1", success: false),
            Event(AuditEventTypes.ScheduledJobDeleted, "Scheduled job 'nightly backup' was deleted", now.AddDays(-3), AuditSeverity.Warning, "alice"),
            Event(AuditEventTypes.SettingsChanged, "Setting 'theme' changed", now.AddDays(-20), AuditSeverity.Error, "carol")
        ]);
        return provider;
    }

    [Fact]
    public async Task LogAsync_WritesTheDayFileOnceTheBufferFills_AndDisposeFlushesTheRest()
    {
        var provider = await OpenAsync(bufferSize: 2);
        // The name uses the local date in yyyyMMdd form; the existence check below relies on the
        // provider writing under that same name.
        var file = Path.Combine(_dir, $"audit_{DateTime.Now:yyyyMMdd}.jsonl");

        await provider.LogAsync(AuditEvent.Logout("alice", "127.0.0.1"));
        // With BufferSize 2, the first event stays in memory, and the day file does not exist yet.
        Assert.False(File.Exists(file));
        await provider.LogAsync(AuditEvent.LoginAttempt("alice", "127.0.0.1", success: true));
        // The second event fills the buffer, so both events are written together as two lines.
        Assert.Equal(2, File.ReadAllLines(file).Length);

        await provider.LogAsync(AuditEvent.Logout("bob", "::1"));
        // Both Dispose and DisposeAsync are called. The third event, which is below the buffer
        // size, is written out by the disposal. Calling both must neither fail nor write the event
        // twice, so the file has three lines.
        provider.Dispose();
        await provider.DisposeAsync();
        Assert.Equal(3, File.ReadAllLines(file).Length);

        // A second provider on the same folder reads what the first one wrote. Results come newest
        // first by default, so the last user logged comes first.
        await using var reader = await OpenAsync();
        var read = (await reader.QueryAsync(new AuditQueryFilter())).ToList();
        Assert.Equal(["bob", "alice", "alice"], read.Select(e => e.Username));
        Assert.Equal(3, await reader.CountAsync(new AuditQueryFilter()));

        // A write that fails keeps its events for the next flush.
        Directory.Delete(_dir, recursive: true);
        // With the folder gone, the batch write throws the IO error to the caller, but the event
        // stays in the buffer.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => reader.LogBatchAsync([AuditEvent.Logout("carol", "::1")]));
        Directory.CreateDirectory(_dir);
        // Once the folder exists again, a plain flush writes the retained event. It is the only
        // result, because the earlier day file was deleted with the folder.
        await reader.FlushAsync();
        Assert.Equal("carol", (await reader.QueryAsync(new AuditQueryFilter())).Single().Username);
    }

    /// <summary>
    /// Search text accepts free words, quoted phrases, field prefixes such as user:, type:, desc:
    /// and ip: whose names ignore case, and a trailing * wildcard. All terms must match: the user
    /// and type pair finds only the successful login. Expectations count only the three events
    /// inside the default date window.
    /// </summary>
    [Theory]
    [InlineData("logged in", 1)]
    [InlineData("user:ali*", 2)]
    [InlineData("USER:alice type:Login*", 1)]
    [InlineData("\"nightly backup\"", 1)]
    [InlineData("desc:\"was deleted\" user:alice", 1)]
    [InlineData("ip:127.0.0.*", 2)]
    [InlineData("user:nobody", 0)]
    public async Task SearchText_QueryAndCountAgree(string search, int expected)
    {
        await using var provider = await SeededAsync();
        var filter = new AuditQueryFilter { SearchText = search };

        Assert.Equal(expected, (await provider.QueryAsync(filter)).Count());
        Assert.Equal(expected, await provider.CountAsync(filter));
    }

    [Fact]
    public async Task Filters_DatesTypesSeverityAndPaging()
    {
        await using var provider = await SeededAsync();
        var now = DateTime.Now;

        // Runs both counting paths, fails if they disagree, and returns the count.
        async Task<long> Count(AuditQueryFilter f)
        {
            Assert.Equal(await provider.CountAsync(f), (await provider.QueryAsync(f)).Count());
            return await provider.CountAsync(f);
        }

        // An empty filter yields three, not four. The default window leaves out the twenty-day-old
        // event, and an explicit FromDate thirty days back brings it in.
        Assert.Equal(3, await Count(new AuditQueryFilter()));
        // With only ToDate set, the twenty-day-old event is found, so the default window does not
        // clip an explicit end date.
        Assert.Equal(1, await Count(new AuditQueryFilter { ToDate = now.AddDays(-15) }));
        Assert.Equal(4, await Count(new AuditQueryFilter { FromDate = now.AddDays(-30) }));
        // A window from five days ago to yesterday holds only the job deletion from three days
        // ago.
        Assert.Equal(1, await Count(new AuditQueryFilter { FromDate = now.AddDays(-5), ToDate = now.AddDays(-1) }));
        Assert.Equal(1, await Count(new AuditQueryFilter { EventType = "LoginFailure" }));
        // EventTypes matches an event whose type is any of the listed types.
        Assert.Equal(2, await Count(new AuditQueryFilter { EventTypes = ["LoginSuccess", AuditEventTypes.ScheduledJobDeleted] }));
        // MinSeverity includes the given level and every higher one. Inside the default window,
        // that leaves the failed login and the Warning job deletion.
        Assert.Equal(2, await Count(new AuditQueryFilter { MinSeverity = AuditSeverity.Warning }));

        // Oldest first over all four events, Skip 1 passes over the twenty-day-old event. Take 2
        // then returns the job deletion and the first login, which share a user name.
        var oldestFirst = await provider.QueryAsync(new AuditQueryFilter { FromDate = now.AddDays(-30), OrderDescending = false, Skip = 1, Take = 2 });
        Assert.Equal(["alice", "alice"], oldestFirst.Select(e => e.Username));
    }
}

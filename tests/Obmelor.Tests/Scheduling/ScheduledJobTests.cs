/*
 * Checks scheduled jobs end to end. A job is created through the store with an admin principal and
 * shown on the scheduler page. The worker runs it for each due time window passed to RunDueAsync,
 * and the audit log records it. The second test checks that refused creations store nothing and
 * audit nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Scheduling;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;
using Obmelor.Tests.Ui;

namespace Obmelor.Tests.Scheduling;

/// <summary>
/// Scheduled jobs through the running server: stored, listed on the scheduler page, run by the
/// worker when their cron time comes, and audited.
/// </summary>
public class ScheduledJobTests
{
    [Theory, MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Job_IsListed_RunsWhenItsCronTimeComes_AndItsChangesAndRunAreAudited(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        var jobs = factory.Services.GetRequiredService<ScheduledJobStore>();
        var admin = ShellTests.Principal(UserRole.Admin);
        var client = await factory.SignInAsync(UserRole.Admin);
        // The cron 0 3 * * * fires daily at 03:00 local time.
        var job = await jobs.CreateAsync(admin, "Nightly power", "power.evaluate", "0 3 * * *");

        var page = await client.GetStringAsync("/scheduler");
        Assert.Contains("<td>Nightly power</td>", page);
        // The next run shown is today at 03:00 if the current hour is before 3, otherwise
        // tomorrow.
        Assert.Contains($"<td>{DateTime.Today.AddDays(DateTime.Now.Hour < 3 ? 0 : 1):yyyy/MM/dd} 03:00</td>", page);

        // The 03:00 before the job was made is not run; 03:00 lies in the first 2030 check only.
        // Unlicensed, the fleet pass touches no agent.
        var worker = factory.Services.GetRequiredService<ScheduledJobWorker>();
        // Each call passes a from and a to time. The third window starts just after 03:00, so a
        // run there would appear as a second ScheduledJobExecuted event below.
        await worker.RunDueAsync(job.CreatedAt.AddDays(-1), job.CreatedAt);
        await worker.RunDueAsync(new DateTime(2030, 1, 1, 2, 59, 30), new DateTime(2030, 1, 1, 3, 0, 30));
        await worker.RunDueAsync(new DateTime(2030, 1, 1, 3, 0, 30), new DateTime(2030, 1, 1, 3, 1, 30));
        page = await client.GetStringAsync("/scheduler");
        Assert.Contains("<td>Done: 0 affected.<br><span class=\"muted\">2030/01/01 03:00</span></td>", page);

        // Disabled, the job is not run.
        await jobs.SetEnabledAsync(admin, job.Id, false);
        // This window covers the next day's 03:00, but the job is disabled, so no run follows.
        await worker.RunDueAsync(new DateTime(2030, 1, 2, 2, 59, 30), new DateTime(2030, 1, 2, 3, 0, 30));
        await jobs.DeleteAsync(admin, job.Id);
        Assert.Contains("No jobs.", await client.GetStringAsync("/scheduler"));
        var audit = factory.Services.GetRequiredService<IAuditProvider>();
        var events = await audit.QueryAsync(new AuditQueryFilter { ResourceId = job.Id, OrderDescending = false });
        // OrderDescending is false, so events come oldest first. A single Executed event shows
        // that the later and disabled windows ran nothing, and disabling a job is logged as
        // ScheduledJobPaused.
        Assert.Equal(["ScheduledJobCreated", "ScheduledJobExecuted", "ScheduledJobPaused", "ScheduledJobDeleted"], events.Select(e => e.EventType));
        Assert.Contains("ScheduledJobExecuted", await client.GetStringAsync("/audit"));
    }

    [Fact]
    public async Task Create_RefusesABadCron_AnEmptyName_AndAUserWithoutTheActionsPermission_StoringNothing()
    {
        await using var factory = new ObmelorFactory();
        var jobs = factory.Services.GetRequiredService<ScheduledJobStore>();
        var admin = ShellTests.Principal(UserRole.Admin);
        // The minute 61 is outside 0 to 59, and the parser's own message for it must come through
        // unchanged as the ArgumentException message.
        factory.Services.GetRequiredService<IModuleCron>().TryValidate("61 * * * *", out var parserError);

        Assert.Equal(parserError, (await Assert.ThrowsAsync<ArgumentException>(() => jobs.CreateAsync(admin, "Bad", "power.evaluate", "61 * * * *"))).Message);
        await Assert.ThrowsAsync<ArgumentException>(() => jobs.CreateAsync(admin, " ", "power.evaluate", "0 3 * * *"));
        // The Operator role lacks the actions permission, so creation throws
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => jobs.CreateAsync(ShellTests.Principal(UserRole.Operator), "Nightly", "power.evaluate", "0 3 * * *"));

        // Neither a job nor a ScheduledJob audit entry exists, so each refusal happened before any
        // write.
        Assert.Empty(await jobs.ListAsync());
        Assert.Empty(await factory.Services.GetRequiredService<IAuditProvider>().QueryAsync(new AuditQueryFilter { ResourceType = "ScheduledJob" }));
    }
}

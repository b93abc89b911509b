using System.Security.Claims;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Scheduling;

/// <summary>
/// The <c>ScheduledJobs</c> table. Creating, enabling, disabling and deleting a job need the
/// permission of its action and are audited with <see cref="AuditEvent.ScheduledJobChanged"/>.
/// </summary>
public sealed class ScheduledJobStore
{
    private const string Columns = "Id, Name, ActionType, CronExpression, Enabled, CreatedAt, LastRunAt, LastResult";

    private readonly IModuleDb _db;
    private readonly IModuleCron _cron;
    private readonly ScheduledActionRunner _runner;
    private readonly IAuditProvider _audit;

    public ScheduledJobStore(IModuleDb db, IModuleCron cron, ScheduledActionRunner runner, IAuditProvider audit)
    {
        _db = db;
        _cron = cron;
        _runner = runner;
        _audit = audit;
    }

    /// <summary>Every job, by name.</summary>
    public Task<IReadOnlyList<ScheduledJob>> ListAsync(CancellationToken ct = default) =>
        _db.QueryAsync<ScheduledJob>($"SELECT {Columns} FROM ScheduledJobs ORDER BY Name", null, ct);

    /// <summary>Stores a new, enabled job.</summary>
    /// <exception cref="ArgumentException">The name is empty, or the cron expression is not valid (the parser's message).</exception>
    /// <exception cref="KeyNotFoundException">No action has that type.</exception>
    /// <exception cref="UnauthorizedAccessException">The user lacks the action's permission.</exception>
    public async Task<ScheduledJob> CreateAsync(ClaimsPrincipal user, string name, string actionType, string cronExpression, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A job needs a name.");
        if (!_cron.TryValidate(cronExpression, out var error))
            throw new ArgumentException(error);
        await _runner.AuthorizeAsync(user, actionType);

        var job = new ScheduledJob { Id = Guid.NewGuid().ToString(), Name = name, ActionType = actionType, CronExpression = cronExpression, Enabled = true, CreatedAt = DateTime.Now };
        await _db.ExecuteAsync("""
            INSERT INTO ScheduledJobs (Id, Name, ActionType, CronExpression, Enabled, CreatedAt)
            VALUES (@Id, @Name, @ActionType, @CronExpression, 1, @CreatedAt)
            """,
            new { job.Id, job.Name, job.ActionType, job.CronExpression, CreatedAt = job.CreatedAt.ToString("O") }, ct);
        await _audit.LogAsync(AuditEvent.ScheduledJobChanged(job.Id, name, "Create", NameOf(user)), ct);
        return job;
    }

    /// <exception cref="KeyNotFoundException">No job has that id.</exception>
    /// <exception cref="UnauthorizedAccessException">The user lacks the permission of the job's action.</exception>
    public async Task SetEnabledAsync(ClaimsPrincipal user, string jobId, bool enabled, CancellationToken ct = default)
    {
        var job = await AuthorizeAsync(user, jobId, ct);
        await _db.ExecuteAsync("UPDATE ScheduledJobs SET Enabled = @Enabled WHERE Id = @Id", new { Id = jobId, Enabled = enabled ? 1 : 0 }, ct);
        await _audit.LogAsync(AuditEvent.ScheduledJobChanged(jobId, job.Name, enabled ? "Enable" : "Disable", NameOf(user)), ct);
    }

    /// <exception cref="KeyNotFoundException">No job has that id.</exception>
    /// <exception cref="UnauthorizedAccessException">The user lacks the permission of the job's action.</exception>
    public async Task DeleteAsync(ClaimsPrincipal user, string jobId, CancellationToken ct = default)
    {
        var job = await AuthorizeAsync(user, jobId, ct);
        await _db.ExecuteAsync("DELETE FROM ScheduledJobs WHERE Id = @Id", new { Id = jobId }, ct);
        await _audit.LogAsync(AuditEvent.ScheduledJobChanged(jobId, job.Name, "Delete", NameOf(user)), ct);
    }

    /// <summary>Stores when the job last ran and the result text.</summary>
    public Task RecordRunAsync(string jobId, DateTime at, string result, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE ScheduledJobs SET LastRunAt = @LastRunAt, LastResult = @LastResult WHERE Id = @Id",
            new { Id = jobId, LastRunAt = at.ToString("O"), LastResult = result }, ct);

    private static string NameOf(ClaimsPrincipal user) => user.Identity?.Name ?? string.Empty;

    private async Task<ScheduledJob> AuthorizeAsync(ClaimsPrincipal user, string jobId, CancellationToken ct)
    {
        var job = (await _db.QueryAsync<ScheduledJob>($"SELECT {Columns} FROM ScheduledJobs WHERE Id = @Id", new { Id = jobId }, ct)).FirstOrDefault()
            ?? throw new KeyNotFoundException($"No scheduled job '{jobId}'.");
        await _runner.AuthorizeAsync(user, job.ActionType);
        return job;
    }
}

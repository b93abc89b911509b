using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Authorization;

namespace Obmelor.Server.Scheduling;

/// <summary>
/// Runs an <see cref="ISchedulableAction"/> in a scope of its own and audits each run with
/// <see cref="AuditEvent.ScheduledJobExecuted"/>: now, for a user holding the action's permission
/// (the scheduler page's "Run now"), or as a stored job, whose permission was checked when it was
/// made.
/// </summary>
public sealed class ScheduledActionRunner
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IAuthorizationService _authorization;
    private readonly IAuditProvider _audit;

    public ScheduledActionRunner(IServiceScopeFactory scopes, IAuthorizationService authorization, IAuditProvider audit)
    {
        _scopes = scopes;
        _authorization = authorization;
        _audit = audit;
    }

    /// <summary>Runs the action now; the run is audited under the action type as its job id.</summary>
    /// <exception cref="KeyNotFoundException">No action has that type.</exception>
    /// <exception cref="UnauthorizedAccessException">The user lacks the action's permission.</exception>
    public async Task<SchedulableActionResult> RunNowAsync(ClaimsPrincipal user, string actionType, string jobName, CancellationToken ct = default)
    {
        await AuthorizeAsync(user, actionType);
        return await RunAsync(actionType, actionType, jobName, ct);
    }

    /// <exception cref="KeyNotFoundException">No action has that type.</exception>
    /// <exception cref="UnauthorizedAccessException">The user lacks the action's permission.</exception>
    public async Task AuthorizeAsync(ClaimsPrincipal user, string actionType)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var action = Find(scope, actionType);
        if (!(await _authorization.AuthorizeAsync(user, PermissionPolicy.For(action.RequiredPermission))).Succeeded)
            throw new UnauthorizedAccessException($"Running '{actionType}' needs the permission '{action.RequiredPermission}'.");
    }

    /// <summary>Runs the action for the job <paramref name="jobId"/>; a failure is audited and thrown on.</summary>
    public async Task<SchedulableActionResult> RunAsync(string jobId, string actionType, string jobName, CancellationToken ct = default)
    {
        await using var scope = _scopes.CreateAsyncScope();
        try
        {
            var result = await Find(scope, actionType).ExecuteAsync(new SchedulableActionContext(jobName), ct);
            await _audit.LogAsync(AuditEvent.ScheduledJobExecuted(jobId, jobName, true, agentCount: result.AffectedCount), ct);
            return result;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            await _audit.LogAsync(AuditEvent.ScheduledJobExecuted(jobId, jobName, false, e.Message), ct);
            throw;
        }
    }

    private static ISchedulableAction Find(AsyncServiceScope scope, string actionType) =>
        scope.ServiceProvider.GetServices<ISchedulableAction>().FirstOrDefault(a => a.ActionType == actionType)
            ?? throw new KeyNotFoundException($"No schedulable action '{actionType}'.");
}

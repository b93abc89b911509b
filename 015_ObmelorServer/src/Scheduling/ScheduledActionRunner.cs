using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Authorization;

namespace Obmelor.Server.Scheduling;

/// <summary>
/// Runs an <see cref="ISchedulableAction"/> now, in a scope of its own, for a user holding the
/// action's permission (the scheduler page's "Run now").
/// </summary>
public sealed class ScheduledActionRunner
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IAuthorizationService _authorization;

    public ScheduledActionRunner(IServiceScopeFactory scopes, IAuthorizationService authorization)
    {
        _scopes = scopes;
        _authorization = authorization;
    }

    /// <exception cref="KeyNotFoundException">No action has that type.</exception>
    /// <exception cref="UnauthorizedAccessException">The user lacks the action's permission.</exception>
    public async Task<SchedulableActionResult> RunNowAsync(ClaimsPrincipal user, string actionType, string jobName, CancellationToken ct = default)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var action = scope.ServiceProvider.GetServices<ISchedulableAction>().FirstOrDefault(a => a.ActionType == actionType)
            ?? throw new KeyNotFoundException($"No schedulable action '{actionType}'.");
        if (!(await _authorization.AuthorizeAsync(user, PermissionPolicy.For(action.RequiredPermission))).Succeeded)
            throw new UnauthorizedAccessException($"Running '{actionType}' needs the permission '{action.RequiredPermission}'.");
        return await action.ExecuteAsync(new SchedulableActionContext(jobName), ct);
    }
}

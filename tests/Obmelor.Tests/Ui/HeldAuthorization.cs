using System.Security.Claims;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Shared.Enums;

namespace Obmelor.Tests.Ui;

/// <summary>
/// The server's authorization for a bUnit context, held back while <see cref="ClickTwiceAsync"/>
/// clicks, so the second click lands while the first one's permission check is awaiting.
/// </summary>
internal sealed class HeldAuthorization(IAuthorizationService inner) : IAuthorizationService
{
    private TaskCompletionSource? _hold;

    /// <summary>Signs <paramref name="role"/> in and serves the scope's services to the context.</summary>
    public static HeldAuthorization AddTo(BunitContext context, IServiceProvider scope, UserRole role)
    {
        context.AddAuthorization().SetAuthorized(role.ToString().ToLowerInvariant()).SetRoles(role.ToString());
        var authorization = new HeldAuthorization(scope.GetRequiredService<IAuthorizationService>());
        context.Services.AddSingleton<IAuthorizationService>(authorization);
        context.Services.AddFallbackServiceProvider(scope);
        return authorization;
    }

    public async Task ClickTwiceAsync(Func<Task> click)
    {
        var hold = _hold = new TaskCompletionSource();
        var first = click();
        var second = click();
        _hold = null;
        hold.SetResult();
        await Task.WhenAll(first, second);
    }

    public async Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object? resource, IEnumerable<IAuthorizationRequirement> requirements)
    {
        await (_hold?.Task ?? Task.CompletedTask);
        return await inner.AuthorizeAsync(user, resource, requirements);
    }

    public async Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object? resource, string policyName)
    {
        await (_hold?.Task ?? Task.CompletedTask);
        return await inner.AuthorizeAsync(user, resource, policyName);
    }
}

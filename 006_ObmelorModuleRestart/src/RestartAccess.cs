using Obmelor.Shared.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

namespace Obmelor.Module.Restart;

/// <summary>
/// Restart permission probes. The host's permission source is policy-based (see
/// <see cref="PermissionPolicy"/>): evaluate the probe principal against the matching policy.
/// A UI gate only — the endpoints enforce server-side.
/// </summary>
internal static class RestartAccess
{
    /// <summary>Whether the signed-in principal holds <c>restart.manage</c> (policy check).</summary>
    public static Task<bool> CanManageAsync(IAuthorizationService authorization,
        AuthenticationStateProvider authState)
        => HasAsync(authorization, authState, "restart.manage");

    /// <summary>Whether the signed-in principal holds <c>restart.view</c> (policy check).</summary>
    public static Task<bool> CanViewAsync(IAuthorizationService authorization,
        AuthenticationStateProvider authState)
        => HasAsync(authorization, authState, "restart.view");

    /// <summary>
    /// Signed-out principals return false without reaching the policy evaluation, so a failing or
    /// unavailable authorization service never affects anonymous users.
    /// </summary>
    private static async Task<bool> HasAsync(IAuthorizationService authorization,
        AuthenticationStateProvider authState, string permission)
    {
        // The principal is read on each call rather than cached, so a sign-in or sign-out between
        // probes changes the next answer.
        var state = await authState.GetAuthenticationStateAsync();
        var user = state.User;
        // Identity may be null; the comparison with true treats null as unauthenticated.
        return user.Identity?.IsAuthenticated == true
            && (await authorization.AuthorizeAsync(user, PermissionPolicy.For(permission))).Succeeded;
    }
}

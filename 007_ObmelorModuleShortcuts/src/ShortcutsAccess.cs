/*
 * Checks whether the current user holds one of three Shortcuts permissions. Each public check
 * names its permission string and passes it to one shared helper. The helper reads the
 * authentication state first and only then asks the authorization service to evaluate that
 * permission's policy.
 */
using System.Security.Claims;
using Obmelor.Shared.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The permission checks behind the Shortcuts screens.
/// </summary>
internal static class ShortcutsAccess
{
    public static Task<bool> CanViewAsync(IAuthorizationService authorization, AuthenticationStateProvider authState) =>
        HasAsync(authorization, authState, "shortcuts.view");

    public static Task<bool> CanManageAsync(IAuthorizationService authorization, AuthenticationStateProvider authState) =>
        HasAsync(authorization, authState, "shortcuts.manage");

    /// <summary>
    /// Whether the viewer holds the full-path permission. Separate from
    /// <see cref="CanManageAsync"/>.
    /// </summary>
    public static Task<bool> CanFullPathAsync(IAuthorizationService authorization, AuthenticationStateProvider authState) =>
        HasAsync(authorization, authState, "shortcuts.fullpath");

    private static async Task<bool> HasAsync(
        IAuthorizationService authorization, AuthenticationStateProvider authState, string permission)
    {
        var user = (await authState.GetAuthenticationStateAsync()).User;
        // The && short-circuits, so a user with a null or unauthenticated identity gets false
        // without the policy ever being evaluated.
        return user.Identity?.IsAuthenticated == true
            && (await authorization.AuthorizeAsync(user, PermissionPolicy.For(permission))).Succeeded;
    }
}

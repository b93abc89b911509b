using Obmelor.Shared.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

namespace Obmelor.Module.Bios;

/// <summary>
/// The two facts the pages need: who may see BIOS state at all, and who may
/// change what a machine is told to become.
/// </summary>
internal static class BiosAccess
{
    /// <summary>
    /// Only the manage permission is needed here; viewing goes through HasAsync with whatever
    /// permission the caller passes.
    /// </summary>
    public static Task<bool> CanManageAsync(IAuthorizationService authorization, AuthenticationStateProvider authState)
        => HasAsync(authorization, authState, "bios.baselines.manage");

    public static async Task<bool> HasAsync(IAuthorizationService authorization, AuthenticationStateProvider authState, string permission)
    {
        // An anonymous user is refused before the policy runs, so a policy that would pass an
        // unauthenticated principal can never grant access.
        var user = (await authState.GetAuthenticationStateAsync()).User;
        return user.Identity?.IsAuthenticated == true
               && (await authorization.AuthorizeAsync(user, PermissionPolicy.For(permission))).Succeeded;
    }

    /// <summary>
    /// Returns "unknown" when the identity or its name is null, so audit fields always get a
    /// non-null value.
    /// </summary>
    public static async Task<string> UserAsync(AuthenticationStateProvider authState)
        => (await authState.GetAuthenticationStateAsync()).User.Identity?.Name ?? "unknown";
}

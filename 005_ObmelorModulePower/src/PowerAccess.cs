using Obmelor.Shared.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

namespace Obmelor.Module.Power;

/// <summary>
/// The Power screens' permission probe, evaluated against the host's <see cref="PermissionPolicy"/>.
/// A UI gate only - the endpoints enforce server-side.
/// </summary>
internal static class PowerAccess
{
    /// <summary>
    /// Whether the signed-in principal holds <c>power.manage</c>; a signed-out principal is refused
    /// without evaluating the policy.
    /// </summary>
    public static async Task<bool> CanManageAsync(IAuthorizationService authorization, AuthenticationStateProvider authState)
    {
        var user = (await authState.GetAuthenticationStateAsync()).User;
        return user.Identity?.IsAuthenticated == true
            && (await authorization.AuthorizeAsync(user, PermissionPolicy.For(PowerModule.ManagePermission))).Succeeded;
    }
}

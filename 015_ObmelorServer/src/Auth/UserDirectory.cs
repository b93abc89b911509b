using System.Security.Claims;
using Obmelor.Shared.Enums;

namespace Obmelor.Server.Auth;

/// <summary>
/// The sign-in stand-in's users and the permission rule: a permission is held when the user's
/// role ranks at or above the permission's default role.
/// </summary>
public sealed class UserDirectory
{
    private readonly IReadOnlyList<UserAccount> _users;
    private readonly IReadOnlyDictionary<string, UserRole> _permissions;

    /// <param name="users">The configured users.</param>
    /// <param name="permissions">Every permission id with the lowest role that holds it.</param>
    public UserDirectory(IReadOnlyList<UserAccount> users, IReadOnlyDictionary<string, UserRole> permissions)
    {
        _users = users;
        _permissions = permissions;
    }

    /// <summary>
    /// The user whose name and password match, or null.
    /// </summary>
    public UserAccount? Verify(string? username, string? password) =>
        _users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(u.Password) && u.Password == password);

    /// <summary>
    /// Whether the named user holds <paramref name="permission"/>; an unknown user holds nothing.
    /// </summary>
    public bool Holds(string? username, string permission)
    {
        var user = _users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        return user is not null && Holds(user.Role, permission);
    }

    /// <summary>
    /// Whether the signed-in principal's role claim holds <paramref name="permission"/>.
    /// </summary>
    public bool Holds(ClaimsPrincipal principal, string permission) =>
        principal.Identity?.IsAuthenticated == true
        && Enum.TryParse<UserRole>(principal.FindFirstValue(ClaimTypes.Role), out var role)
        && Holds(role, permission);

    private bool Holds(UserRole role, string permission) =>
        _permissions.TryGetValue(permission, out var minimum) && role >= minimum;
}

using Obmelor.Shared.Enums;

namespace Obmelor.Server.Auth;

/// <summary>
/// One user of the sign-in stand-in, from configuration <c>Users</c>.
/// </summary>
public sealed class UserAccount
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public UserRole Role { get; set; } = UserRole.Viewer;
}

namespace Obmelor.Shared.Enums;

/// <summary>
/// User roles, ordered by rank: a role holds every permission granted to a lower one.
/// </summary>
/// <remarks>
/// <see cref="ReadOnly"/> and <see cref="Administrator"/> are other names for
/// <see cref="Viewer"/> and <see cref="Admin"/>.
/// </remarks>
public enum UserRole
{
    Viewer = 0,
    ReadOnly = Viewer,
    User = 1,
    Editor = 2,
    Operator = 3,
    Admin = 4,
    Administrator = Admin
}

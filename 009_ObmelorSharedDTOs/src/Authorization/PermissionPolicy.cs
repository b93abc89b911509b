namespace Obmelor.Shared.Authorization;

/// <summary>
/// Names of the authorization policies that guard module permissions.
/// </summary>
public static class PermissionPolicy
{
    /// <summary>Policy name for a permission id, e.g. "perm:bios.view".</summary>
    public static string For(string permission) => "perm:" + permission;
}

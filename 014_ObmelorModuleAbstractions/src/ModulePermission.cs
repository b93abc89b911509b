using Obmelor.Shared.Enums;

namespace Obmelor.Module.Abstractions;

/// <summary>
/// A permission the module declares.
/// </summary>
/// <param name="Id">Permission id, e.g. "bios.view".</param>
/// <param name="NameKey">Localization key of the name.</param>
/// <param name="DescriptionKey">Localization key of the description.</param>
/// <param name="DefaultRole">Lowest role the permission is granted to.</param>
public sealed record ModulePermission(string Id, string NameKey, string DescriptionKey, UserRole DefaultRole);

namespace Cerberus.Core.Enums;

/// <summary>
/// Kind of licence. The member name is written into each licence certificate and parsed back
/// case-sensitively, so a member must never be renamed.
/// </summary>
public enum LicenseType
{
    Trial,
    Standard,
    Enterprise
}

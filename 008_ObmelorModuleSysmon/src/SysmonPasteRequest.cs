/*
 * Immutable request value carrying XML text plus descriptive strings.
 */
namespace Obmelor.Module.Sysmon;

/// <summary>
/// ConfigurationName may be omitted and then is null.
/// </summary>
public sealed record SysmonPasteRequest(
    string  Xml,
    string  Name,
    string  Note,
    string? ConfigurationName = null);

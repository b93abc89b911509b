namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The resolved Shortcuts settings: the <c>EnforcementEnabled</c> kill switch
/// and <c>LeaseDays</c>, the offline-revert lease — the number of days an agent
/// keeps managed shortcuts after it stops hearing a delivering server.
/// </summary>
public sealed record ShortcutsSettings(bool EnforcementEnabled, int LeaseDays);

/// <summary>
/// A partial Shortcuts settings update: a null property leaves the current
/// value untouched, a non-null one replaces it.
/// </summary>
public sealed record ShortcutsSettingsRequest(bool? EnforcementEnabled, int? LeaseDays);

namespace Obmelor.Module.Abstractions;

/// <summary>
/// An audit event type and the localization key of its display name.
/// </summary>
public sealed record ModuleAuditEventType(string EventType, string DisplayKey);

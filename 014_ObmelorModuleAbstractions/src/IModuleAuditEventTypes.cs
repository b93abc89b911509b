namespace Obmelor.Module.Abstractions;

/// <summary>
/// The audit event types a module writes, for the audit page's filter.
/// </summary>
public interface IModuleAuditEventTypes
{
    string ModuleId { get; }

    IReadOnlyList<ModuleAuditEventType> EventTypes { get; }
}

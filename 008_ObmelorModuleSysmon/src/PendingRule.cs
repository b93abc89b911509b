namespace Obmelor.Module.Sysmon;

/// <summary>
/// UI-side state for a rule being composed: one event filter group with flat conditions.
/// </summary>
public sealed class SysmonPendingGroup
{
    public SysmonPendingGroup(string eventType)
    {
        EventType = eventType;
    }

    public string EventType { get; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A new group starts as include with "or" relation, and it has no name until one is set.
    /// </summary>
    public string OnMatch { get; set; } = "include";
    public string GroupRelation { get; set; } = "or";
    public List<SysmonPendingCondition> Conditions { get; } = [];
}

public sealed class SysmonPendingCondition
{
    /// <summary>
    /// Values are stored as given, with no checks on field, operator or value.
    /// </summary>
    public SysmonPendingCondition(string field, string op, string value)
    {
        Field = field;
        Operator = op;
        Value = value;
    }

    public string Field { get; set; }
    public string Operator { get; set; }
    public string Value { get; set; }

    /// <summary>The opened rule node; null for a new rule.</summary>
    public string? ParentNodeId { get; init; }

    /// <summary>The event node's XML name when ParentNodeId is set.</summary>
    public string? EventType { get; init; }
}

using System.Collections.Generic;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// One condition row supplied when creating a filter together with its conditions in a single command.
/// </summary>
/// <param name="Field">Field name, e.g. <c>Image</c>, <c>CommandLine</c>.</param>
/// <param name="Operator">Match operator, e.g. <c>contains</c>, <c>is</c>.</param>
/// <param name="Value">The value to match.</param>
public sealed record SysmonConditionSpec(string Field, string Operator, string Value);

/// <summary>
/// A single structured edit operation, expressed without any XML.
/// </summary>
public sealed record SysmonEditCommand
{
    /// <summary>Operation name.</summary>
    public string Op { get; init; } = "";

    /// <summary>Target node id.</summary>
    public string? NodeId { get; init; }

    /// <summary>Event type name.</summary>
    public string? EventType { get; init; }

    /// <summary>Filter name.</summary>
    public string? Name { get; init; }

    /// <summary>Block mode.</summary>
    public string? OnMatch { get; init; }

    /// <summary>Group relation (<c>AND</c>/<c>OR</c>).</summary>
    public string? GroupRelation { get; init; }

    /// <summary>Condition field.</summary>
    public string? Field { get; init; }

    /// <summary>Condition operator.</summary>
    public string? Operator { get; init; }

    /// <summary>Condition value.</summary>
    public string? Value { get; init; }

    /// <summary>Sysmon schema version (e.g. <c>4.30</c>).</summary>
    public string? SchemaVersion { get; init; }

    /// <summary>Enabled flag.</summary>
    public bool? Enabled { get; init; }

    /// <summary>
    /// Conditions to attach to a new filter. Null = no conditions.
    /// </summary>
    public IReadOnlyList<SysmonConditionSpec>? Conditions { get; init; }
}

using Obmelor.Shared.Enums;

namespace Obmelor.Shared.DTOs;

/// <summary>
/// One condition of a collection filter.
/// </summary>
public class CollectionFilterDto
{
    /// <summary>Field group the field path belongs to.</summary>
    public FilterGroup Group { get; set; }

    /// <summary>Field inside the group, e.g. "Hostname".</summary>
    public string FieldPath { get; set; } = string.Empty;

    /// <summary>Comparison applied to the field.</summary>
    public FilterOperator Operator { get; set; }

    /// <summary>Value the field is compared with.</summary>
    public string Value { get; set; } = string.Empty;
}

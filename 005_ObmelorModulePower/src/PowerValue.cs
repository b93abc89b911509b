namespace Obmelor.Module.Power;

/// <summary>
/// One setting's target on a policy: a per-AC/DC decimal pair, where an absent side means "manage
/// this setting's other side only" — both absent equals an unmanaged row (ADR-060/062).
/// </summary>
public sealed record PowerValue(int? Ac, int? Dc)
{
    /// <summary>Neither side managed: the explicit no-opinion row.</summary>
    public static PowerValue Unmanaged { get; } = new(null, null);
}

/// <summary>A named power policy with its per-setting tri-state values (absent key = Unmanaged).</summary>
public sealed record PowerPolicy(
    long Id,
    string Name,
    string? Description,
    bool Enabled,
    string CreatedBy,
    DateTime CreatedAt,
    string? ModifiedBy,
    DateTime? ModifiedAt,
    IReadOnlyDictionary<string, PowerValue> Values);

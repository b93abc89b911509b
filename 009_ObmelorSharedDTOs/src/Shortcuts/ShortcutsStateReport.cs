namespace Obmelor.Shared.Shortcuts;

/// <summary>
/// The agent's "state" message, sent after it applies a policy and in answer to a "status"
/// request: the policy revision it holds, its lease, and what it found for each item.
/// </summary>
public sealed record ShortcutsStateReport
{
    public long? PolicyId { get; init; }
    public int? AppliedRevision { get; init; }
    public DateTimeOffset? LeaseUntil { get; init; }
    /// <summary>Agent-level codes, "; "-separated (e.g. "EnforcementOff").</summary>
    public string? Detail { get; init; }
    public IReadOnlyList<ShortcutsItemReport> Items { get; init; } = [];
}

/// <summary>One item in one profile ("" when the item is not placed per profile).</summary>
public sealed record ShortcutsItemReport
{
    public string ItemKey { get; init; } = "";
    public string Profile { get; init; } = "";
    public ShortcutItemState State { get; init; }
    public string? Path { get; init; }
    /// <summary>The codes the agent recorded, "; "-separated, each optionally with ":argument".</summary>
    public string? Detail { get; init; }
}

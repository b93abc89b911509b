namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The shortcut policy in force for an agent and the assignment that put it there; both null
/// when no assignment of an enabled policy matches.
/// </summary>
public sealed record ShortcutsEffectivePolicy(ShortcutPolicyRecord? Policy, ShortcutAssignment? Assignment)
{
    public static readonly ShortcutsEffectivePolicy Unmanaged = new(null, null);
}

/// <summary>Resolves the shortcut policy in force for agents.</summary>
public interface IShortcutsResolver
{
    /// <summary>The effective policy of each named agent, keyed by agent.</summary>
    Task<IReadOnlyDictionary<Guid, ShortcutsEffectivePolicy>> ResolveManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);
}

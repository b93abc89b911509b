namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The assignment the effective resolution picked.
/// </summary>
public sealed record BitlockerMatchedAssignment(
    long Id,
    BitlockerTargetKind TargetKind,
    string TargetKey,
    int Priority);

/// <summary>
/// What should be on a computer, and why: the mode, the policy, where it came from, the assignment that matched
/// and the override laid over it, if any.
/// </summary>
public sealed record BitlockerEffectivePolicy(
    BitlockerEffectiveMode Mode,
    BitlockerPolicy? Policy,
    BitlockerPolicySource Source,
    BitlockerMatchedAssignment? MatchedAssignment,
    BitlockerOverrideMode? OverrideMode = default)
{
    /// <summary>An endpoint with no membership at all.</summary>
    public static BitlockerEffectivePolicy Unmanaged { get; } = new(BitlockerEffectiveMode.None, null, BitlockerPolicySource.None, null);

    /// <summary>
    /// The answer when there is no computer to resolve for.
    /// </summary>
    public static BitlockerEffectivePolicy NotApplicable { get; } = new(BitlockerEffectiveMode.None, null, BitlockerPolicySource.NotApplicable, null);
}

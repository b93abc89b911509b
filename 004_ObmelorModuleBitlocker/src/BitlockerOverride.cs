namespace Obmelor.Module.Bitlocker;

/// <summary>
/// A computer's own override of policy: the mode, who set it, when, and why.
/// </summary>
public sealed record BitlockerOverride(
    Guid AgentId,
    BitlockerOverrideMode Mode,
    string SetBy,
    DateTime SetAt,
    string? Reason);

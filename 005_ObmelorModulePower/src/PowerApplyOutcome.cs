namespace Obmelor.Module.Power;

/// <summary>One measure's result of an <c>apply</c>.</summary>
public enum PowerApplyOutcome
{
    /// <summary>
    /// Keep aligned with PowerReportedOutcome, which shares these names.
    /// </summary>
    Applied,
    Drift,
    NotCapable,
    PolicyManaged,
    Skipped,
    Failed,
}

namespace Obmelor.Module.Power;

/// <summary>Classifies one setting's reported value against its policy value. Pure.</summary>
public static class PowerDrift
{
    /// <param name="desired">The policy's value; null when the policy has no opinion.</param>
    /// <param name="actual">The agent's last value; null when it never reported the setting.</param>
    /// <param name="hasBattery">Without a battery the On battery side is neither written nor compared.</param>
    /// <param name="policyChangedAt">The policy's last change; a report older than it says nothing about it.</param>
    public static PowerDriftState Evaluate(PowerValue? desired, PowerReportedValue? actual, bool hasBattery, DateTime? policyChangedAt)
    {
        int? ac = desired?.Ac;
        int? dc = hasBattery ? desired?.Dc : null;
        if (ac is null && dc is null)
        {
            return PowerDriftState.Unmanaged;
        }

        if (actual is null)
        {
            return PowerDriftState.NotReported;
        }

        // What the machine cannot do, or what Group Policy holds, does not change with the policy.
        if (actual.Outcome is PowerReportedOutcome.NotCapable)
        {
            return PowerDriftState.NotCapable;
        }

        if (actual.Outcome is PowerReportedOutcome.PolicyManaged)
        {
            return PowerDriftState.PolicyManaged;
        }

        if (policyChangedAt is { } changed && actual.ReportedAt < changed)
        {
            return PowerDriftState.NotReportedSince;
        }

        if (actual.Outcome is PowerReportedOutcome.Failed)
        {
            return PowerDriftState.Failed;
        }

        return (ac is null || ac == actual.ActualAc) && (dc is null || dc == actual.ActualDc)
            ? PowerDriftState.InSync
            : PowerDriftState.Drift;
    }
}

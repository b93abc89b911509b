using System.Text.Json.Serialization;

namespace Obmelor.Module.Power;

/// <summary>
/// One measure's result, reported back by the agent. Mirrors
/// <see cref="Obmelor.Module.Power.Agent.Power.PowerOutcome"/> in the agent assembly —
/// these two serialise to the same camelCase strings.
/// </summary>
[JsonConverter(typeof(PowerEnumName<PowerReportedOutcome>))]
public enum PowerReportedOutcome
{
    /// <summary>A <c>status</c> report: this is what the side currently reads.</summary>
    Reported,
    /// <summary>An <c>apply</c> wrote it and read it back to confirm.</summary>
    Applied,
    /// <summary>
    /// The side no longer shows the targeted value.
    /// </summary>
    Drift,
    /// <summary>
    /// The host cannot apply this measure.
    /// </summary>
    NotCapable,
    /// <summary>
    /// Group Policy owns this measure; nothing was written.
    /// </summary>
    PolicyManaged,
    /// <summary>
    /// The agent chose not to act on this measure.
    /// </summary>
    Skipped,
    /// <summary>
    /// Writing or confirming the value did not succeed.
    /// </summary>
    Failed,
}

using System.Text.Json.Serialization;

namespace Obmelor.Module.Power;

/// <summary>
/// How a pushed host's reported power values compare with its effective policy. One control
/// renders all of these (Consistency §6).
/// </summary>
[JsonConverter(typeof(PowerEnumName<PowerDriftState>))]
public enum PowerDriftState
{
    /// <summary>The host has never reported. <see cref="PowerDriftDetail.SecondsSinceLast"/> is null.</summary>
    NotReported,
    /// <summary>It has reported before and is now disconnected. <see cref="PowerDriftDetail.SecondsSinceLast"/> is set.</summary>
    NotReportedSince,
    /// <summary>Every measure the host applied still matches its effective policy.</summary>
    InSync,
    /// <summary>At least one managed measure no longer shows its targeted value.</summary>
    Drift,
    /// <summary>
    /// The host lacks the hardware a measure needs, such as a usable battery.
    /// </summary>
    NotCapable,
    /// <summary>
    /// Group Policy covers a measure, so the host's value is left alone.
    /// </summary>
    PolicyManaged,
    /// <summary>The host's power did not complete the last apply.</summary>
    Failed,
    /// <summary>The host has no effective policy — nothing to converge to.</summary>
    Unmanaged,
}

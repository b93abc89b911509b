namespace Obmelor.Module.Power;

/// <summary>
/// Whether a catalogued measure makes sense for a given host. One control renders all
/// three points, so the selector never changes shape (Consistency §6).
/// </summary>
public enum PowerSettingAvailability
{
    /// <summary>Offer it as a drop-down or a number box.</summary>
    Available,
    /// <summary>The host has no usable battery; ask for nothing.</summary>
    NotCapable,
    /// <summary>Group Policy has administrative templates covering this measure, so an <c>apply</c> is skipped.</summary>
    PolicyManaged,
}

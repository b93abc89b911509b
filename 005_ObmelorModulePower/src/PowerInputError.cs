namespace Obmelor.Module.Power;

/// <summary>
/// Why a policy or assignment request failed validation. The store throws with this and the
/// page localises it, so the error wording lives in one place (LocalizationKeys §3).
/// </summary>
public enum PowerInputError
{
    /// <summary>
    /// Policy name is empty.
    /// </summary>
    NameRequired,
    /// <summary>
    /// Policy name is longer than allowed.
    /// </summary>
    NameTooLong,
    /// <summary>
    /// Description is longer than allowed.
    /// </summary>
    DescriptionTooLong,
    /// <summary>
    /// A measure key is not in the catalogue.
    /// </summary>
    UnknownSettingKey,
    /// <summary>A measure whose stored value is not in the catalogue entry's presets.</summary>
    ValueOutOfRange,
    /// <summary>A measure that must be a number but is not — an unchecked form post.</summary>
    InvalidValue,
    /// <summary>Target name/tag is too long.</summary>
    TargetTooLong,
    /// <summary>
    /// The request would exceed the assignment limit.
    /// </summary>
    TooManyAssignments,
}

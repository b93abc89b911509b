namespace Obmelor.Module.Bitlocker;

/// <summary>The cipher a policy asks for; the names are the values CK_Mod_bitlocker_Policies_Method allows.</summary>
public enum BitlockerEncryptionMethod
{
    XtsAes128,
    XtsAes256
}

/// <summary>The protector on the operating-system volume: the TPM alone, or the TPM plus a start-up PIN.</summary>
public enum BitlockerOsProtector
{
    Tpm,
    TpmPin
}

/// <summary>What an assignment targets: one agent (by id), a collection or a tag (by key).</summary>
public enum BitlockerTargetKind
{
    Agent,
    Collection,
    Tag
}

/// <summary>
/// A computer's own override: On encrypts even without an enabled policy's say, Off leaves the computer
/// alone, Decrypt turns BitLocker off.
/// </summary>
public enum BitlockerOverrideMode
{
    On,
    Off,
    Decrypt
}

/// <summary>What enforcement drives a computer towards.</summary>
public enum BitlockerEffectiveMode
{
    None,
    Encrypt,
    Decrypt
}

/// <summary>Where an effective policy came from.</summary>
public enum BitlockerPolicySource
{
    None,
    NotApplicable,
    Assignment,
    Override
}

/// <summary>Why a policy or assignment body was refused; <see cref="BitlockerPolicyRules.Message"/> gives the text.</summary>
public enum BitlockerInputError
{
    NameRequired,
    NameTooLong,
    DescriptionTooLong,
    InvalidValue,
    TargetTooLong,
    TooManyAssignments
}

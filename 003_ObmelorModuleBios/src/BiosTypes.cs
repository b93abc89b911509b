using System.Text.Json.Serialization;

namespace Obmelor.Module.Bios;

public enum BiosSettingState
{
    Compliant,
    Drifted,
    NotApplicable,
    Unmanaged
}

public enum BiosSettingType
{
    Enumeration,
    String,
    Integer,
    OrderedList,
    Unknown
}

public enum BiosReportStatus
{
    Supported,
    NotSupported,
    Error
}

/// <summary>Where an agent stands with BIOS reporting.</summary>
public enum BiosAgentStatus
{
    /// <summary>
    /// Distinct from Error: the agent has simply not sent a report yet.
    /// </summary>
    NeverReported,
    Supported,
    NotSupported,
    Error
}

// ---- Remediation (protocol §9.8) --------------------------------------------------------------

public enum BiosApplyOutcome
{
    /// <summary>Rewritten at once.</summary>
    Applied,

    /// <summary>Recorded in firmware; it takes effect at the next restart.</summary>
    PendingReboot,

    /// <summary>The rewrite was issued and refused.</summary>
    Failed,

    /// <summary>It already held the requested value, so nothing was rewritten.</summary>
    Skipped
}

/// <summary>
///     Where a remediation has got to. Sent is the command going out; the rest come back from the agent, and
///     the compliance check after a restart is what finally decides Verified or Failed.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BiosRemediationOutcome>))]
public enum BiosRemediationOutcome
{
    /// <summary>
    /// Only Sent is set by the server; Verified or Failed is finally decided by the compliance
    /// check after a restart.
    /// </summary>
    Sent,
    Applied,
    PendingReboot,
    Failed,
    Skipped,
    Verified
}

/// <summary>Whether a fresh report shows the machine holding what the baseline wants.</summary>
public enum BiosComplianceState
{
    Compliant,
    Drifted,
    Unknown,
    /// <summary>
    /// No baseline is assigned, so there is nothing to compare against.
    /// </summary>
    NoBaseline,
    NotSupported,
    NotReported
}

/// <summary>Whether the server can send to an agent right now.</summary>
public enum BiosSendOutcome
{
    Sent,
    NotLicensed,
    NotSupported,
    NotConnected,
    NotFound
}

/// <summary>What the server does when a remediate request comes in.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<BiosRemediateOutcome>))]
public enum BiosRemediateOutcome
{
    /// <summary>
    /// Serialized by name, so renaming a member changes both the wire value and the resource key
    /// the button builds from it.
    /// </summary>
    Sent,
    NotLicensed,
    NotFound,
    NotSupported,

    /// <summary>The baseline holds, so there is nothing to send.</summary>
    NothingDrifted,

    /// <summary>A credential was chosen that does not exist in the vault — the HP unlock would be refused.</summary>
    CredentialNotFound,

    /// <summary>
    ///     A credential was chosen, but the module does not list it among the secrets it may use — which is
    ///     Modules → BIOS → General → Secrets used.
    /// </summary>
    CredentialNotAllowed,

    /// <summary>The agent went away between the check and the send.</summary>
    NotConnected
}

/// <summary>What the server does when a password change is sent.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<BiosPasswordSendOutcome>))]
public enum BiosPasswordSendOutcome
{
    /// <summary>
    /// Serialized by name; renaming a member changes the JSON.
    /// </summary>
    Sent,
    NotLicensed,
    NotFound,
    NotSupported,
    InvalidRequest,
    /// <summary>
    /// A password change for this agent is already under way.
    /// </summary>
    InProgress,

    /// <summary>The Secrets entry chosen as the target password no longer exists.</summary>
    CredentialNotFound,

    /// <summary>The password is in the vault, but the module is not allowed to use that secret.</summary>
    CredentialNotAllowed,

    /// <summary>The target password is a file, and the module is not allowed to send that file.</summary>
    PasswordFileNotAllowed,

    /// <summary>
    /// The agent went away between the check and the send.
    /// </summary>
    NotConnected
}

/// <summary>
/// Serialized by name through the string enum converter.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BiosPasswordMode>))]
public enum BiosPasswordMode
{
    Set,
    Remove
}

[JsonConverter(typeof(JsonStringEnumConverter<BiosPasswordOutcome>))]
public enum BiosPasswordOutcome
{
    Succeeded,
    WrongPassword,
    Rejected,
    NotSupported,
    /// <summary>
    /// The agent could not confirm whether the password changed.
    /// </summary>
    Unverified,
    Failed
}

[JsonConverter(typeof(JsonStringEnumConverter<BiosEscrowState>))]
public enum BiosEscrowState
{
    Pending,
    Confirmed,
    Failed,
    Unverified,
    Unknown
}

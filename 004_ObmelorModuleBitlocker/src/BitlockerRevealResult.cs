namespace Obmelor.Module.Bitlocker;

/// <summary>What a BitLocker recovery-key reveal can do.</summary>
public enum BitlockerRevealOutcome
{
    Revealed,
    Forbidden,
    ReasonRequired,
    NotFound,
    DecryptFailed,
    /// <summary>The read was <em>not</em> recorded in the audit log, so the key was withheld.</summary>
    AuditFailed
}

/// <summary>One revealed recovery key and the volume it unlocks.</summary>
public sealed record BitlockerRevealedKey(Guid AgentId, string MountPoint, string ProtectorId, string RecoveryPassword)
{
    /// <summary>Never prints the password.</summary>
    public override string ToString() => $"BitlockerRevealedKey {{ MountPoint = {MountPoint}, ProtectorId = {ProtectorId} }}";
}

/// <summary>
/// Key is set only with Revealed; every other outcome leaves it null.
/// </summary>
public sealed record BitlockerRevealResult(BitlockerRevealOutcome Outcome, BitlockerRevealedKey? Key = null)
{
    /// <summary>Prints the outcome only, never the key.</summary>
    public override string ToString() => $"{Outcome}";
}

namespace Obmelor.Module.Bitlocker;

/// <summary>One row of Mod_bitlocker_Policies; the PIN itself stays in the store.</summary>
public sealed record BitlockerPolicy(
    long Id,
    string Name,
    string? Description,
    bool Enabled,
    BitlockerEncryptionMethod EncryptionMethod,
    bool EncryptFullVolume,
    BitlockerOsProtector OsProtector,
    bool RequireEscrowBeforeEnable,
    bool AutoProtect,
    string CreatedBy,
    DateTime CreatedAt,
    string? ModifiedBy,
    DateTime? ModifiedAt,
    string? PinSetBy,
    DateTime? PinSetAt);

/// <summary>One row of Mod_bitlocker_Assignments: the lowest priority that matches a computer wins.</summary>
public sealed record BitlockerAssignment(
    long Id,
    long PolicyId,
    BitlockerTargetKind TargetKind,
    string TargetKey,
    int Priority);

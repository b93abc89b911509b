namespace Obmelor.Module.Bitlocker;

/// <summary>Why a fully encrypted volume has protection Off.</summary>
public enum BitlockerUnprotectedReason
{
    NoProtectors,
    TpmProtectorMissing
}

namespace Obmelor.Shared.Restart;

/// <summary>
/// The pre-boot protector that would stop an unattended restart at the boot screen, as the
/// agent condenses it: a BitLocker PIN or FileVault.
/// </summary>
public enum PrebootProtector
{
    None = 0,
    BitLockerPin,
    FileVault,
}

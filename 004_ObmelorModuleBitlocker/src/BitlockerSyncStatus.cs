namespace Obmelor.Module.Bitlocker;

/// <summary>Where an agent stands against its effective policy; the names are the values CK_Mod_bitlocker_SyncState_Status allows.</summary>
public enum BitlockerSyncStatus
{
    InSync,
    Drift,
    Suspended,
    NotCapable,
    Applying,
    Failed,
    Unmanaged
}

namespace Obmelor.Module.Bitlocker;

/// <summary>Whether a reported volume can be protected now, sent by name.</summary>
public enum BitlockerReadiness
{
    Ready,
    NotReady
}

namespace Obmelor.Module.Bitlocker;

/// <summary>The role of a reported volume, sent by name.</summary>
public enum BitlockerVolumeType
{
    OperatingSystem,
    FixedData
}

using Cerberus.Core.Models;

namespace Cerberus.Core.Interfaces;

/// <summary>
/// The state of the application's licence, computed once when it is loaded.
/// </summary>
public interface ICerberusLicense
{
    bool IsLicensed { get; }
    bool IsExpired { get; }
    bool IsInGracePeriod { get; }
    bool ClockTamperDetected { get; }
    DateTime? ExpiresAt { get; }
    int? DaysUntilExpiry { get; }
    string LicenseType { get; }
    string CustomerName { get; }
    string LicenseId { get; }

    /// <summary>Returns 0 for an undefined limit.</summary>
    int GetLimit(string limitName);

    /// <summary>True when the limit is undefined or the count does not exceed it.</summary>
    bool IsWithinLimit(string limitName, int currentCount);

    /// <summary>False when the feature is undefined.</summary>
    bool IsFeatureEnabled(string featureName);

    bool IsVersionRestricted { get; }
    bool IsVersionAllowed { get; }
    bool IsHardwareBound { get; }
    bool IsHardwareMatch { get; }
    string MachineId { get; }
    LicenseInfo GetLicenseInfo();
}

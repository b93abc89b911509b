/*
 * Holds a read-only snapshot of one license check. The constructor computes every result once from
 * the decoded license, the matching product and the caller's clock, version and hardware findings,
 * and the members only return those stored values. Expiry and grace are judged against the UTC
 * time at construction, so an instance kept for a long time does not move into expiry by itself.
 */
using System;
using System.Collections.Generic;
using Cerberus.Core.Interfaces;
using Cerberus.Core.Models;

namespace Licensing;

/// <summary>
/// Internal implementation of <see cref="ICerberusLicense"/>.
/// </summary>
internal class LicenseState : ICerberusLicense
{
    private readonly LicenseInfo _info;
    private readonly Dictionary<string, bool> _features;
    private readonly Dictionary<string, int> _limits;
    private readonly bool _isLicensed;
    private readonly bool _isExpired;
    private readonly bool _isInGracePeriod;
    private readonly bool _clockTamperDetected;
    private readonly DateTime? _expiresAt;
    private readonly int? _daysUntilExpiry;
    private readonly string _licenseType;
    private readonly string _customerName;
    private readonly string _licenseId;
    private readonly bool _isVersionRestricted;
    private readonly bool _isVersionAllowed;
    private readonly bool _isHardwareBound;
    private readonly bool _isHardwareMatch;
    private readonly string _machineId;

    public LicenseState(bool structuralValid, LicenseInfo? info, ProductInfo? product, bool clockTamper, bool versionAllowed, bool hardwareMatch, bool enforceHardware, string machineId)
    {
        _info = info!;
        // Features and limits are copied into case-insensitive dictionaries, so lookups ignore the
        // casing used in the license.
        _features = product?.Features != null
            ? new Dictionary<string, bool>(product.Features, StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);
        _limits = product?.Limits != null
            ? new Dictionary<string, int>(product.Limits, StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);

        var now = DateTimeOffset.UtcNow;
        // With no license info, NotAfter falls back to the minimum value and the grace period to
        // zero days, which makes the state expired.
        var notAfter = info?.NotAfter ?? DateTimeOffset.MinValue;
        var gracePeriodEnd = notAfter.AddDays(info?.GracePeriodDays ?? 0);

        // Example with GracePeriodDays 7: three days past NotAfter gives in grace and not expired,
        // and ten days past gives expired and not in grace.
        _isInGracePeriod = structuralValid && info != null && now > notAfter && now <= gracePeriodEnd;
        _isExpired = !structuralValid || info == null || now > gracePeriodEnd;

        // This reads IsExpired and IsInGracePeriod, so their fields must be assigned above this
        // line; clock tampering is stored but does not enter this result.
        _isLicensed = structuralValid && product != null &&
                      (!IsExpired || IsInGracePeriod) &&
                      versionAllowed && (!enforceHardware || hardwareMatch);

        _clockTamperDetected = clockTamper;
        _expiresAt = info?.NotAfter.UtcDateTime;
        // The cast truncates toward zero, so 2.9 days left gives 2; the value is null once expired
        // or in grace.
        _daysUntilExpiry = !IsExpired && !IsInGracePeriod && info != null ? (int)(notAfter - DateTimeOffset.UtcNow).TotalDays : null;
        _licenseType = info?.Type.ToString() ?? string.Empty;
        _customerName = info?.Customer.Name ?? string.Empty;
        _licenseId = info?.LicenseId ?? string.Empty;
        _isVersionRestricted = !string.IsNullOrEmpty(product?.MaxVersion) && product.MaxVersion != "*";
        _isVersionAllowed = versionAllowed;
        _isHardwareBound = !string.IsNullOrEmpty(product?.HardwareId);
        _isHardwareMatch = hardwareMatch;
        _machineId = machineId;
    }

    public bool IsLicensed => _isLicensed;

    public bool IsExpired => _isExpired;

    public bool IsInGracePeriod => _isInGracePeriod;

    public bool ClockTamperDetected => _clockTamperDetected;

    public DateTime? ExpiresAt => _expiresAt;

    public int? DaysUntilExpiry => _daysUntilExpiry;

    public string LicenseType => _licenseType;

    public string CustomerName => _customerName;

    public string LicenseId => _licenseId;

    /// <summary>
    /// A missing limit returns 0 here, while IsWithinLimit treats the same case as unlimited.
    /// </summary>
    public int GetLimit(string limitName) =>
        _limits.TryGetValue(limitName, out var v) ? v : 0;

    public bool IsWithinLimit(string limitName, int currentCount)
    {
        if (!_limits.TryGetValue(limitName, out var limit))
            return true; // unlimited if no limit defined

        // The limit is inclusive: with a limit of 5, a count of 5 passes and a count of 6 fails.
        return currentCount <= limit;
    }

    /// <summary>
    /// A feature absent from the license counts as disabled, the same as one stored as false.
    /// </summary>
    public bool IsFeatureEnabled(string featureName) =>
        _features.TryGetValue(featureName, out var v) && v;

    public bool IsVersionRestricted => _isVersionRestricted;

    public bool IsVersionAllowed => _isVersionAllowed;

    public bool IsHardwareBound => _isHardwareBound;

    public bool IsHardwareMatch => _isHardwareMatch;

    public string MachineId => _machineId;

    public LicenseInfo GetLicenseInfo() => _info ?? new LicenseInfo();

    /// <summary>
    /// Passes version and hardware as matching, so the unlicensed result comes from structuralValid
    /// being false and the missing product.
    /// </summary>
    public static LicenseState CreateUnlicensed(string machineId) => new LicenseState(false, null, null, false, true, true, false, machineId);
}

using Cerberus.Core.Enums;

namespace Cerberus.Core.Models;

/// <summary>
/// A decoded licence: the custom extensions plus the certificate's own fields. A new instance is
/// the empty licence.
/// </summary>
public class LicenseInfo
{
    public string LicenseId { get; init; } = string.Empty;
    public LicenseType Type { get; init; }
    public int GracePeriodDays { get; init; }
    public List<ProductInfo> Products { get; init; } = new();
    public CustomerInfo Customer { get; init; } = new();
    public LicenseMetadata? Metadata { get; init; }
    public string SerialNumber { get; init; } = string.Empty;
    public string Thumbprint { get; init; } = string.Empty;
    public string IssuerName { get; init; } = string.Empty;
    public string SubjectName { get; init; } = string.Empty;
    public DateTimeOffset NotBefore { get; init; }
    public DateTimeOffset NotAfter { get; init; }
}

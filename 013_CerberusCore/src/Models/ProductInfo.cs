namespace Cerberus.Core.Models;

/// <summary>
/// One licensed product, stored as JSON in the products extension.
/// </summary>
public class ProductInfo
{
    public string Code { get; set; } = string.Empty;

    /// <summary>Highest allowed application version; null, empty or "*" means unrestricted.</summary>
    public string? MaxVersion { get; set; }

    /// <summary>Machine id the licence is bound to; null or empty means floating.</summary>
    public string? HardwareId { get; set; }

    public Dictionary<string, bool>? Features { get; set; }
    public Dictionary<string, int>? Limits { get; set; }
}

namespace Cerberus.Client;

/// <summary>
/// Configuration options for the Cerberus licensing SDK.
/// </summary>
public class CerberusOptions
{
    /// <summary>
    /// Gets or sets the product code identifying this product (e.g., "my-product").
    /// </summary>
    public string ProductCode { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the file path to the license file in .cer format.
    /// </summary>
    public string LicenseFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the PEM-encoded CA (Certificate Authority) public certificate used for validation.
    /// </summary>
    public string CaCertificatePem { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the application version for version restriction checking.
    /// </summary>
    public string? ApplicationVersion { get; set; }

    /// <summary>
    /// Gets or sets whether hardware binding is enforced.
    /// When true, license is invalidated if the current machine's HardwareId doesn't match the license's HardwareId.
    /// </summary>
    public bool EnforceHardwareBinding { get; set; }

    /// <summary>
    /// Gets or sets the directory holding the clock high-water mark file.
    /// When null, the license file's directory is used.
    /// </summary>
    public string? HwmDirectory { get; set; }
}

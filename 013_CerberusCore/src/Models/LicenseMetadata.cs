namespace Cerberus.Core.Models;

/// <summary>
/// Optional extended licence metadata, stored as JSON in the metadata extension.
/// </summary>
public class LicenseMetadata
{
}

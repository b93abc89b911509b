namespace Cerberus.Core.Models;

/// <summary>
/// Facts about a CA certificate; dates are UTC.
/// </summary>
public class CaInfo
{
    public string SubjectName { get; init; } = string.Empty;
    public string Thumbprint { get; init; } = string.Empty;
    public DateTimeOffset NotBefore { get; init; }
    public DateTimeOffset NotAfter { get; init; }
    public int KeySizeBits { get; init; }
}

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The compliance measure: of the Windows agents in the settings' collection (all when none is set), how many
/// meet the baseline.
/// </summary>
public sealed record BitlockerComplianceReport(
    long? BaselinePolicyId,
    string? CollectionKey,
    int Total,
    int Compliant,
    IReadOnlyList<Guid> NonCompliant);

public interface IBitlockerCompliance
{
    Task<BitlockerComplianceReport> GetAsync(CancellationToken ct = default);
}

/*
 * Builds the fleet BitLocker compliance report. It loads the settings and resolves an optional
 * baseline policy from the stored id. It takes the agents of the configured collection, or else
 * those matching an empty filter list, and keeps only those whose operating system the module
 * supports. It then checks each agent's stored volumes with IsCompliant and returns the baseline
 * id, the collection id, the total and compliant counts, and the non-compliant agent ids.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Shared.DTOs;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// An agent is compliant when its operating-system volume is fully encrypted with protection On (not
/// <see cref="BitlockerProtection.Unprotected"/>), and, with a baseline policy set, with that policy's method and
/// protector.
/// </summary>
public sealed class BitlockerCompliance : IBitlockerCompliance
{
    private readonly IModuleHost _host;
    private readonly IBitlockerSettingsStore _settings;
    private readonly IBitlockerPolicyStore _policies;
    private readonly IBitlockerVolumeStore _volumes;

    public BitlockerCompliance(IModuleHost host, IBitlockerSettingsStore settings, IBitlockerPolicyStore policies, IBitlockerVolumeStore volumes)
    {
        _host = host;
        _settings = settings;
        _policies = policies;
        _volumes = volumes;
    }

    public async Task<BitlockerComplianceReport> GetAsync(CancellationToken ct = default)
    {
        var settings = await _settings.GetAsync(ct);
        // A baseline id that is null or not a whole number leaves the baseline null, as does a
        // null from the policy store; IsCompliant then checks only encryption and protection.
        var baseline = long.TryParse(settings.ComplianceBaselineId, out var id) ? await _policies.GetPolicyAsync(id, ct) : null;
        // A null member list from the host for the collection becomes empty, so the report then
        // counts zero agents.
        var members = settings.ComplianceCollectionId is { } collection
            ? await _host.GetAgentGroupMembersAsync(ModuleAgentGroupKind.Collection, collection, ct) ?? []
            : await _host.GetMatchingAgentIdsAsync(Array.Empty<CollectionFilterDto>(), ct);
        // Agents whose operating-system text the module does not support are left out of both
        // totals rather than counted as non-compliant.
        var agents = (await _host.GetAgentsAsync(members, ct))
            .Where(a => ModuleOsSupport.Supports(BitlockerModule.SupportedOs, ModuleOsSupport.Parse(a.OperatingSystem)))
            .Select(a => a.AgentId)
            .ToList();
        var volumes = await _volumes.GetManyAsync(agents, ct);
        // An agent with no stored volumes gets an empty list, which IsCompliant rejects because no
        // operating-system volume is found. The compliant count is the difference; for example, 10
        // agents with 3 failing gives 7.
        var nonCompliant = agents.Where(a => !IsCompliant(volumes.GetValueOrDefault(a) ?? [], baseline)).ToList();
        return new BitlockerComplianceReport(baseline?.Id, settings.ComplianceCollectionId, agents.Count, agents.Count - nonCompliant.Count, nonCompliant);
    }

    public static bool IsCompliant(IReadOnlyList<BitlockerVolume> volumes, BitlockerPolicy? baseline)
    {
        // Only the first volume typed OperatingSystem is considered; other volumes never affect
        // the result.
        var os = volumes.FirstOrDefault(v => v.Status.VolumeType == BitlockerVolumeType.OperatingSystem)?.Status;
        if (os is null || os.ConversionStatus != "FullyEncrypted" || os.ProtectionStatus != "On" || BitlockerProtection.Unprotected(os) is not null)
            return false;
        // Method and protector are compared with the enum names, ignoring case, and the baseline
        // protector only has to be among the reported protector types.
        return baseline is null
            || (string.Equals(os.EncryptionMethod, baseline.EncryptionMethod.ToString(), StringComparison.OrdinalIgnoreCase)
                && os.ProtectorTypes.Contains(baseline.OsProtector.ToString(), StringComparer.OrdinalIgnoreCase));
    }
}

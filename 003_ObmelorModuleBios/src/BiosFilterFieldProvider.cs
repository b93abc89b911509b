/*
 * Lets agent target lists filter on BIOS compliance through four fields: state, a compliant flag,
 * drift count and baseline name. GetValuesAsync fetches compliance for the requested agents in one
 * GetManyAsync call. It then renders the requested field as a string for each agent that came
 * back.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bios;

/// <summary>
/// Filter conditions over BIOS compliance, for agent target lists. The values come from
/// <see cref="BiosComplianceService"/>.
/// </summary>
public sealed class BiosFilterFieldProvider : IAgentFilterFieldProvider
{
    private readonly IServiceProvider _services;

    /// <summary>
    /// Keeps the provider itself; BiosComplianceService is resolved from it on each lookup.
    /// </summary>
    public BiosFilterFieldProvider(IServiceProvider services) => _services = services;

    public string ModuleId => "bios";

    /// <summary>
    /// Name is what GetValuesAsync matches on. ComplianceState offers every BiosComplianceState
    /// name, the same text State.ToString() yields.
    /// </summary>
    public IReadOnlyList<ModuleFilterField> Fields { get; } =
    [
        new("ComplianceState", "Bios.Field.ComplianceState", ModuleFilterValueType.Enum,
            Values: Enum.GetNames<BiosComplianceState>()),
        new("Compliant", "Bios.Field.Compliant", ModuleFilterValueType.Boolean),
        new("DriftCount", "Bios.Field.DriftCount", ModuleFilterValueType.Number),
        new("BaselineName", "Bios.Field.BaselineName", ModuleFilterValueType.Text),
    ];

    public async Task<IReadOnlyDictionary<Guid, string?>> GetValuesAsync(
        string field, IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        var values = new Dictionary<Guid, string?>(agentIds.Count);

        // Nothing to look up when no agent is asked about or the field is not one of these.
        if (agentIds.Count == 0 || Fields.All(f => f.Name != field))
        {
            return values;
        }

        var states = await _services.GetRequiredService<BiosComplianceService>().GetManyAsync(agentIds, ct);

        // Only agents present in the returned states get an entry; any other requested agent is
        // absent from the result rather than mapped to null.
        foreach (var (agentId, compliance) in states)
        {
            // Compliant is lowercase "true" or "false". DriftCount uses the invariant culture, so
            // 3 becomes "3" whatever the server's culture. BaselineName is null when the
            // compliance carries no baseline.
            values[agentId] = field switch
            {
                "ComplianceState" => compliance.State.ToString(),
                "Compliant" => compliance.State == BiosComplianceState.Compliant ? "true" : "false",
                "DriftCount" => compliance.DriftedCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "BaselineName" => compliance.Baseline?.Name,
                _ => null,
            };
        }

        return values;
    }
}

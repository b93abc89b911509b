/*
 * Declares the storage contract for BIOS data: saving an agent's collected report with its
 * collection time, and reading it back per agent, as collection times for a set of agents, as
 * model and catalog listings, and as fleet-wide summaries and values. It also returns the names
 * withheld for a vendor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obmelor.Module.Bios;

// --- Store ---

public interface IBiosStore
{
    Task SaveAsync(Guid agentId, BiosReport report, DateTime collectedAt, CancellationToken ct = default);
    Task<BiosAgentState?> GetAgentAsync(Guid agentId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, DateTime>> GetCollectedAtAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default);
    Task<IReadOnlyList<BiosModelSummary>> GetModelsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<BiosCatalogEntry>> GetCatalogAsync(string? vendor, string? model, CancellationToken ct = default);
    Task<BiosFleetSummary> GetFleetSummaryAsync(CancellationToken ct = default);
    /// <summary>
    /// A null agentIds is allowed by the signature, unlike GetCollectedAtAsync, which requires a
    /// collection.
    /// </summary>
    Task<IReadOnlyList<BiosAgentSummary>> GetAgentSummariesAsync(IReadOnlyCollection<Guid>? agentIds, CancellationToken ct = default);
    /// <summary>
    /// Results are keyed first by agent id, then by setting name, and only the requested names are
    /// asked for.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, BiosCurrentValue>>> GetValuesAsync(IReadOnlyCollection<Guid>? agentIds, IReadOnlyCollection<string> names, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, IReadOnlyList<BiosFleetValue>>> GetFleetValuesAsync(string vendor, string model, CancellationToken ct = default);
    Task<IReadOnlySet<string>> GetWithheldNamesAsync(string vendor, CancellationToken ct = default);
}

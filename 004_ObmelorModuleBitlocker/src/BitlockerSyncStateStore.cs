using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>All SQL on <c>Mod_bitlocker_SyncState</c>.</summary>
public sealed class BitlockerSyncStateStore : IBitlockerSyncStateStore
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private const string Select =
        "SELECT AgentId, Status, Detail, DesiredHash, LastAppliedAt, LastResultAt, CorrelationId FROM Mod_bitlocker_SyncState";

    private readonly IModuleDb _db;

    public BitlockerSyncStateStore(IModuleDb db)
    {
        _db = db;
    }

    public async Task<BitlockerSyncState?> GetAsync(Guid agentId, CancellationToken ct = default) =>
        (await _db.QueryAsync<Row>(Select + " WHERE AgentId = @AgentId", new { AgentId = agentId.ToString() }, ct))
        .Select(ToState).FirstOrDefault();

    public async Task<IReadOnlyDictionary<Guid, BitlockerSyncState>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default)
    {
        if (agentIds.Count == 0)
            return new Dictionary<Guid, BitlockerSyncState>();
        var rows = await _db.QueryAsync<Row>(Select + " WHERE AgentId IN @AgentIds",
            new { AgentIds = agentIds.Select(id => id.ToString()).Distinct().ToArray() }, ct);
        return rows.Select(ToState).ToDictionary(s => s.AgentId);
    }

    public Task UpsertAsync(BitlockerSyncState state, CancellationToken ct = default) => _db.ExecuteAsync("""
        INSERT INTO Mod_bitlocker_SyncState (AgentId, Status, Detail, DesiredHash, LastAppliedAt, LastResultAt, CorrelationId)
        VALUES (@AgentId, @Status, @Detail, @DesiredHash, @LastAppliedAt, @LastResultAt, @CorrelationId)
        ON CONFLICT (AgentId) DO UPDATE SET Status = excluded.Status, Detail = excluded.Detail, DesiredHash = excluded.DesiredHash,
            LastAppliedAt = excluded.LastAppliedAt, LastResultAt = excluded.LastResultAt, CorrelationId = excluded.CorrelationId
        """, new
    {
        AgentId = state.AgentId.ToString(),
        Status = state.Status.ToString(),
        state.Detail,
        state.DesiredHash,
        LastAppliedAt = Stamp(state.LastAppliedAt),
        LastResultAt = Stamp(state.LastResultAt),
        state.CorrelationId
    }, ct);

    public async Task<BitlockerFleetStatus?> GetFleetStatusAsync(CancellationToken ct = default)
    {
        var rows = await _db.QueryAsync<CountRow>(
            "SELECT Status, COUNT(*) AS Agents FROM Mod_bitlocker_SyncState GROUP BY Status", null, ct);
        return new BitlockerFleetStatus(rows.ToDictionary(r => Enum.Parse<BitlockerSyncStatus>(r.Status), r => (int)r.Agents));
    }

    private static string? Stamp(DateTime? at) => at?.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static DateTime? Parse(string? stamp) =>
        stamp is null ? null : DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    private static BitlockerSyncState ToState(Row r) => new(
        Guid.Parse(r.AgentId), Enum.Parse<BitlockerSyncStatus>(r.Status), r.Detail, r.DesiredHash,
        Parse(r.LastAppliedAt), Parse(r.LastResultAt), r.CorrelationId);

    private sealed class Row
    {
        public string AgentId { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Detail { get; set; }
        public string? DesiredHash { get; set; }
        public string? LastAppliedAt { get; set; }
        public string? LastResultAt { get; set; }
        public string? CorrelationId { get; set; }
    }

    private sealed class CountRow
    {
        public string Status { get; set; } = "";
        public long Agents { get; set; }
    }
}

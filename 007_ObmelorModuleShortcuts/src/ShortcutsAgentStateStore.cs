using System.Globalization;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// <c>Mod_shortcuts_AgentState</c> (one row per agent) and <c>Mod_shortcuts_ItemState</c> (one row
/// per agent, item and profile). A report carries the agent's whole set, so it replaces the item
/// rows rather than merging into them. Times are round-trip ("o") text.
/// </summary>
public sealed class ShortcutsAgentStateStore : IShortcutsAgentStateStore
{
    /// <summary>Longest path or detail kept from an agent; longer text is cut.</summary>
    public const int MaxText = 1024;

    private const string SelectAgent = "SELECT AgentId, PolicyId, AppliedRevision, LeaseUntil, ReportedAt, Detail FROM Mod_shortcuts_AgentState";

    private readonly IModuleDb _db;

    public ShortcutsAgentStateStore(IModuleDb db) => _db = db;

    public async Task<ShortcutAgentStateRecord?> GetAsync(Guid agentId, CancellationToken ct) =>
        (await _db.QueryAsync<AgentRow>(SelectAgent + " WHERE AgentId = @A", new { A = agentId.ToString() }, ct))
        .FirstOrDefault()?.ToRecord();

    public async Task<IReadOnlyDictionary<Guid, ShortcutAgentStateRecord>> GetManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        // An empty IN list is not valid SQL, so no query is sent.
        if (agentIds.Count == 0)
        {
            return new Dictionary<Guid, ShortcutAgentStateRecord>();
        }
        // Keys removes duplicate ids. Because AgentId is the upsert key there is one row per
        // agent, so ToDictionary cannot meet a duplicate key.
        var rows = await _db.QueryAsync<AgentRow>(SelectAgent + " WHERE AgentId IN @Ids", new { Ids = Keys(agentIds) }, ct);
        return rows.Select(r => r.ToRecord()).ToDictionary(r => r.AgentId);
    }

    public async Task<IReadOnlyList<ShortcutAgentStateRecord>> GetAllAsync(CancellationToken ct) =>
        (await _db.QueryAsync<AgentRow>(SelectAgent, null, ct)).Select(r => r.ToRecord()).ToList();

    public async Task<IReadOnlyList<ShortcutItemStateRecord>> GetItemsAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        if (agentIds.Count == 0)
        {
            return [];
        }
        // Rows come sorted by item key and then profile, so an item's rows for different profiles
        // stay together in the view.
        var rows = await _db.QueryAsync<ItemRow>(
            "SELECT AgentId, ItemKey, Profile, State, Path, Detail, ReportedAt FROM Mod_shortcuts_ItemState WHERE AgentId IN @Ids ORDER BY ItemKey, Profile",
            new { Ids = Keys(agentIds) }, ct);
        // A state name this server does not know is skipped rather than failing the whole list.
        return rows.Where(r => Enum.TryParse<ShortcutItemState>(r.State, out _)).Select(r => r.ToRecord()).ToList();
    }

    public Task SaveAsync(Guid agentId, ShortcutsStateReport report, DateTimeOffset at, CancellationToken ct)
    {
        // Agent ids are stored as Guid.ToString text. Every query builds its keys the same way, so
        // lookups match.
        string a = agentId.ToString();
        // Text returns null only for a null input, and at is never null here, so the ! holds.
        string stamp = Text(at)!;
        // The upsert, the delete of the old item rows and the new inserts all go to
        // ExecuteInTransactionAsync as one list. This is what lets a report replace the previous
        // one rather than merge into it.
        List<ModuleDbCommand> commands =
        [
            new("""
                INSERT INTO Mod_shortcuts_AgentState (AgentId, PolicyId, AppliedRevision, LeaseUntil, ReportedAt, Detail)
                VALUES (@A, @PolicyId, @Revision, @Lease, @At, @Detail)
                ON CONFLICT (AgentId) DO UPDATE SET PolicyId = excluded.PolicyId, AppliedRevision = excluded.AppliedRevision,
                    LeaseUntil = excluded.LeaseUntil, ReportedAt = excluded.ReportedAt, Detail = excluded.Detail
                """, new { A = a, report.PolicyId, Revision = report.AppliedRevision, Lease = Text(report.LeaseUntil), At = stamp, Detail = Clean(report.Detail) }),
            new("DELETE FROM Mod_shortcuts_ItemState WHERE AgentId = @A", new { A = a }),
        ];
        // The key is (agent, item, profile); a repeated pair keeps the last line the agent sent.
        foreach (var item in report.Items.Where(i => !string.IsNullOrWhiteSpace(i.ItemKey) && Enum.IsDefined(i.State))
                     .GroupBy(i => (Key: Clean(i.ItemKey)!, Profile: Clean(i.Profile) ?? "")).Select(g => g.Last()))
        {
            // Key and Profile are cleaned exactly as in the grouping, so the stored key matches
            // the group that was kept. A blank profile is stored as "" rather than null because
            // Profile is part of the key.
            commands.Add(new ModuleDbCommand("""
                INSERT INTO Mod_shortcuts_ItemState (AgentId, ItemKey, Profile, State, Path, Detail, ReportedAt)
                VALUES (@A, @Key, @Profile, @State, @Path, @Detail, @At)
                """, new
            {
                A = a, Key = Clean(item.ItemKey), Profile = Clean(item.Profile) ?? "", State = item.State.ToString(),
                Path = Clean(item.Path), Detail = Clean(item.Detail), At = stamp,
            }));
        }
        return _db.ExecuteInTransactionAsync(commands, ct);
    }

    /// <summary>Control characters become spaces, blank text becomes null and long text is cut.</summary>
    private static string? Clean(string? text)
    {
        string clean = ShortcutsAudit.OneLine(text, MaxText);
        // Blank text becomes null, so an agent that sends only whitespace or control characters
        // leaves the column empty.
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>
    /// Distinct keeps repeated ids out of the IN list.
    /// </summary>
    private static string[] Keys(IReadOnlyCollection<Guid> ids) => ids.Select(i => i.ToString()).Distinct().ToArray();

    /// <summary>
    /// The "o" round-trip format keeps the offset, so Parse gets back the same instant.
    /// </summary>
    private static string? Text(DateTimeOffset? at) => at?.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text that does not parse becomes default (DateTimeOffset.MinValue) rather than failing the
    /// whole read.
    /// </summary>
    private static DateTimeOffset Parse(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : default;

    private sealed class AgentRow
    {
        public string AgentId { get; set; } = "";
        public long? PolicyId { get; set; }
        public long? AppliedRevision { get; set; }
        public string? LeaseUntil { get; set; }
        public string ReportedAt { get; set; } = "";
        public string? Detail { get; set; }

        /// <summary>
        /// Integer columns come back as long. The cast narrows AppliedRevision to the int the
        /// record holds.
        /// </summary>
        public ShortcutAgentStateRecord ToRecord() => new(Guid.Parse(AgentId), PolicyId, (int?)AppliedRevision,
            LeaseUntil is null ? null : Parse(LeaseUntil), Parse(ReportedAt), Detail ?? "");
    }

    private sealed class ItemRow
    {
        public string AgentId { get; set; } = "";
        public string ItemKey { get; set; } = "";
        public string Profile { get; set; } = "";
        public string State { get; set; } = "";
        public string? Path { get; set; }
        public string? Detail { get; set; }
        public string ReportedAt { get; set; } = "";

        /// <summary>
        /// Enum.Parse throws on a name it does not know. GetItemsAsync filters such rows out before
        /// calling this.
        /// </summary>
        public ShortcutItemStateRecord ToRecord() => new(Guid.Parse(AgentId), ItemKey, Profile,
            Enum.Parse<ShortcutItemState>(State), Path ?? "", Detail ?? "", Parse(ReportedAt));
    }
}

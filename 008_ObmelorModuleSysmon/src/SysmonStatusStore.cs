/*
 * Keeps each agent's latest Sysmon status, either as one upserted row in Mod_sysmon_AgentStatus
 * keyed by the agent id as text, or in a concurrent dictionary for agents marked transient.
 * MarkUnsupported and SetReport both build a SysmonAgentStatus and hand it to Save, which chooses
 * memory or table. Get checks the dictionary first and otherwise rebuilds the status from the row.
 * An agent must be marked before its first save to keep it out of the table; once marked, any row
 * it already has is ignored, because Get returns the in-memory value, which starts as null.
 * Database calls block through SysmonDb.Wait.
 */
using System.Collections.Concurrent;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// Each agent's last Sysmon status (Mod_sysmon_AgentStatus). Agents marked transient keep their
/// status in memory only and never reach the table.
/// </summary>
public sealed class SysmonStatusStore
{
    /// <summary>
    /// BinaryPath, SchemaVersion and ConfigSchemaVersion hold the report's ServicePath,
    /// DriverSchemaVersion and InstalledSchema; Get maps them back the same way.
    /// </summary>
    private const string Select =
        "SELECT Unsupported, Installed, ServiceName, BinaryPath, BinaryVersion, SchemaVersion, ConfigLoaded, "
        + "ConfigHash, ConfigFile, ConfigSchemaVersion, Error, ReceivedAt FROM Mod_sysmon_AgentStatus WHERE AgentId = @AgentId";

    /// <summary>
    /// The conflict on AgentId keeps one row per agent, and every column is overwritten, so marking
    /// an agent unsupported clears the fields of its last report.
    /// </summary>
    private const string Upsert =
        "INSERT INTO Mod_sysmon_AgentStatus (AgentId, Unsupported, Installed, ServiceName, BinaryPath, BinaryVersion, "
        + "SchemaVersion, ConfigLoaded, ConfigHash, ConfigFile, ConfigSchemaVersion, Error, ReceivedAt) VALUES (@AgentId, "
        + "@Unsupported, @Installed, @ServiceName, @BinaryPath, @BinaryVersion, @SchemaVersion, @ConfigLoaded, @ConfigHash, "
        + "@ConfigFile, @ConfigSchemaVersion, @Error, @ReceivedAt) ON CONFLICT (AgentId) DO UPDATE SET "
        + "Unsupported = excluded.Unsupported, Installed = excluded.Installed, ServiceName = excluded.ServiceName, "
        + "BinaryPath = excluded.BinaryPath, BinaryVersion = excluded.BinaryVersion, SchemaVersion = excluded.SchemaVersion, "
        + "ConfigLoaded = excluded.ConfigLoaded, ConfigHash = excluded.ConfigHash, ConfigFile = excluded.ConfigFile, "
        + "ConfigSchemaVersion = excluded.ConfigSchemaVersion, Error = excluded.Error, ReceivedAt = excluded.ReceivedAt";

    private readonly IModuleDb _db;

    /// <summary>A key marks the agent transient; the value is its status, null until one is set.</summary>
    private readonly ConcurrentDictionary<Guid, SysmonAgentStatus?> _transient = new();

    public SysmonStatusStore(IModuleDb db)
    {
        _db = db;
    }

    /// <summary>Keeps these agents' status in memory from now on, starting with none.</summary>
    public void MarkTransient(IEnumerable<Guid> agentIds)
    {
        // Marking an agent again resets its kept status to null.
        foreach (var id in agentIds)
            _transient[id] = null;
    }

    public void MarkUnsupported(Guid agentId, DateTime at) => Save(new(agentId, true, null, at));

    public void SetReport(Guid agentId, SysmonStatusReport report, DateTime at) => Save(new(agentId, false, report, at));

    public SysmonAgentStatus? Get(Guid agentId)
    {
        // A marked agent with no status yet returns null here without reading the table.
        if (_transient.TryGetValue(agentId, out var kept))
            return kept;
        var row = SysmonDb.Wait(() => _db.QueryAsync<StatusRow>(Select, new { AgentId = agentId.ToString() })).FirstOrDefault();
        if (row is null)
            return null;
        // An unsupported row gives no report, matching Save, which writes zeros and nulls when the
        // report is null.
        var report = row.Unsupported != 0 ? null : new SysmonStatusReport(row.Installed != 0, row.ServiceName,
            row.BinaryPath, row.BinaryVersion, row.SchemaVersion, row.ConfigLoaded != 0, row.ConfigHash, row.ConfigFile,
            row.ConfigSchemaVersion, row.Error);
        return new(agentId, row.Unsupported != 0, report, SysmonDb.Date(row.ReceivedAt));
    }

    private void Save(SysmonAgentStatus status)
    {
        // Marks are never lifted, so a marked agent stays in memory.
        if (_transient.ContainsKey(status.AgentId))
        {
            _transient[status.AgentId] = status;
            return;
        }
        var r = status.Report;
        // Flags are stored as 1 or 0. With a null report, Installed and ConfigLoaded store 0, so
        // only the Unsupported flag tells that row apart from a report of false.
        SysmonDb.Wait(() => _db.ExecuteAsync(Upsert, new
        {
            AgentId = status.AgentId.ToString(),
            Unsupported = status.Unsupported ? 1 : 0,
            Installed = r?.Installed == true ? 1 : 0,
            ServiceName = r?.ServiceName,
            BinaryPath = r?.ServicePath,
            BinaryVersion = r?.BinaryVersion,
            SchemaVersion = r?.DriverSchemaVersion,
            ConfigLoaded = r?.ConfigLoaded == true ? 1 : 0,
            ConfigHash = r?.ConfigHash,
            ConfigFile = r?.ConfigFile,
            ConfigSchemaVersion = r?.InstalledSchema,
            Error = r?.Error,
            ReceivedAt = SysmonDb.Date(status.ReceivedAt),
        }));
    }

    /// <summary>
    /// The flag columns are read as long, and Get treats any nonzero value as true.
    /// </summary>
    private sealed class StatusRow
    {
        public long Unsupported { get; set; }
        public long Installed { get; set; }
        public string? ServiceName { get; set; }
        public string? BinaryPath { get; set; }
        public string? BinaryVersion { get; set; }
        public string? SchemaVersion { get; set; }
        public long ConfigLoaded { get; set; }
        public string? ConfigHash { get; set; }
        public string? ConfigFile { get; set; }
        public string? ConfigSchemaVersion { get; set; }
        public string? Error { get; set; }
        public string ReceivedAt { get; set; } = "";
    }
}

using System.Globalization;
using System.Text.Json;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>The module's tables: per-agent state (status + vendor/model from the last v2 detection, plus the module's passwords section), one row per distinct setting of that state, and a per-model catalog of every setting name ever seen for a vendor + model.
/// There is deliberately no result history — a result travels once and only the current one is kept.</summary>
public sealed class BiosStore : IBiosStore {
  /// <summary>
  /// Timestamps are stored as text in this fixed, invariant-culture format, so newer values also
  /// sort later as strings, and the MIN(FirstSeen) and MAX(LastSeen) in GetModelsAsync work on that
  /// text. Seconds are the finest unit kept.
  /// </summary>
  private const string DateFormat = "yyyy/MM/dd HH:mm:ss";
  /// <summary>
  /// Stands in for a missing model wherever a catalog key is needed. SaveAsync, GetAgentAsync,
  /// GetModelsAsync and GetFleetValuesAsync all use the same substitute, so an agent with no model
  /// lines up with the "(unknown)" catalog rows.
  /// </summary>
  internal const string UnknownModel = "(unknown)";
  private readonly IModuleDb _db;

  public BiosStore(IModuleDb db) => _db = db;

  /// <summary>
  /// Builds one list of commands and hands it to _db in a single ExecuteInTransactionAsync call.
  /// The list upserts the agent row, deletes that agent's old settings, inserts the new ones and,
  /// for an identified supported report, upserts catalog rows. The delete must come before the
  /// inserts, or settings from an earlier report would stay next to the new ones.
  /// </summary>
  public Task SaveAsync(Guid agentId, BiosReport report, DateTime collectedAt, CancellationToken ct) {
    var id = agentId.ToString();
    var at = collectedAt.ToString(DateFormat, CultureInfo.InvariantCulture);
    // Any status other than Supported stores no settings. The delete still runs, so a machine that
    // stops reporting settings loses its old ones, and SettingCount becomes 0.
    var supported = report.Status == BiosReportStatus.Supported;
    var settings = supported ? Distinct(report.Settings) : Array.Empty<BiosSettingReport>();
    // Clean turns blank text into null, so a whitespace-only vendor counts as unidentified and
    // skips the catalog update below.
    var vendor = Clean(report.Vendor);
    var model = Clean(report.Model);

    var commands = new List<ModuleDbCommand> {
      new("""
          INSERT INTO Mod_bios_AgentState (AgentId, Status, Vendor, Manufacturer, Model, BiosVersion, Reason, PasswordsJson, SettingCount, CollectedAt)
          VALUES (@AgentId, @Status, @Vendor, @Manufacturer, @Model, @BiosVersion, @Reason, @PasswordsJson, @SettingCount, @CollectedAt)
          ON CONFLICT (AgentId) DO UPDATE SET Status = excluded.Status, Vendor = excluded.Vendor, Manufacturer = excluded.Manufacturer,
              Model = excluded.Model, BiosVersion = excluded.BiosVersion, Reason = excluded.Reason, PasswordsJson = excluded.PasswordsJson,
              SettingCount = excluded.SettingCount, CollectedAt = excluded.CollectedAt
          """,
        new { AgentId = id, Status = report.Status.ToString(), Vendor = vendor, Manufacturer = Clean(report.Manufacturer),
              Model = model, BiosVersion = Clean(report.BiosVersion), Reason = Clean(report.Reason),
              PasswordsJson = JsonSerializer.Serialize(report.Passwords ?? Array.Empty<BiosPasswordReport>(), BiosWire.Json),
              SettingCount = settings.Count, CollectedAt = at }),
      new("DELETE FROM Mod_bios_AgentSettings WHERE AgentId = @AgentId", new { AgentId = id })
    };
    // A redacted setting is stored with a null Value and IsRedacted = 1, so no redacted value
    // reaches the table.
    commands.AddRange(settings.Select(s => new ModuleDbCommand(
      """
      INSERT INTO Mod_bios_AgentSettings (AgentId, SettingName, Value, IsRedacted, CollectedAt)
      VALUES (@AgentId, @SettingName, @Value, @IsRedacted, @CollectedAt)
      """,
      new { AgentId = id, SettingName = s.Name, Value = s.IsRedacted ? null : s.Value, IsRedacted = s.IsRedacted ? 1 : 0, CollectedAt = at })));
    // A report that identifies the machine's model updates that model's catalog; an unidentified one has no catalog to speak for.
    if (supported && vendor is not null) {
      // On insert both FirstSeen and LastSeen get the collection time. On conflict only LastSeen
      // moves, so FirstSeen keeps the first sighting. Most columns are overwritten, even with
      // null. DisplayName and DefaultValue go through COALESCE, so a report that lacks them keeps
      // the earlier values. An empty PossibleValues list is stored as null, not "[]".
      commands.AddRange(settings.Select(s => new ModuleDbCommand(
        """
        INSERT INTO Mod_bios_SettingCatalog (Vendor, Model, SettingName, DataType, PossibleValuesJson, IsReadOnly, RequiresPhysicalPresence,
            Path, MinLength, MaxLength, LowerBound, UpperBound, LastBiosVersion, FirstSeen, LastSeen, DisplayName, DefaultValue)
        VALUES (@Vendor, @Model, @SettingName, @DataType, @PossibleValuesJson, @IsReadOnly, @RequiresPhysicalPresence,
            @Path, @MinLength, @MaxLength, @LowerBound, @UpperBound, @LastBiosVersion, @Seen, @Seen, @DisplayName, @DefaultValue)
        ON CONFLICT (Vendor, Model, SettingName) DO UPDATE SET DataType = excluded.DataType, PossibleValuesJson = excluded.PossibleValuesJson,
            IsReadOnly = excluded.IsReadOnly, RequiresPhysicalPresence = excluded.RequiresPhysicalPresence, Path = excluded.Path,
            MinLength = excluded.MinLength, MaxLength = excluded.MaxLength, LowerBound = excluded.LowerBound, UpperBound = excluded.UpperBound,
            LastBiosVersion = excluded.LastBiosVersion, LastSeen = excluded.LastSeen,
            DisplayName = COALESCE(excluded.DisplayName, Mod_bios_SettingCatalog.DisplayName),
            DefaultValue = COALESCE(excluded.DefaultValue, Mod_bios_SettingCatalog.DefaultValue)
        """,
        new { Vendor = vendor, Model = model ?? UnknownModel, SettingName = s.Name, DataType = s.Type.ToString(),
              PossibleValuesJson = s.PossibleValues is { Count: > 0 } values ? JsonSerializer.Serialize(values) : null,
              IsReadOnly = s.IsReadOnly ? 1 : 0, RequiresPhysicalPresence = s.RequiresPhysicalPresence ? 1 : 0,
              s.Path, s.MinLength, s.MaxLength, s.LowerBound, s.UpperBound,
              LastBiosVersion = Clean(report.BiosVersion), Seen = at,
              DisplayName = Clean(s.DisplayName),
              DefaultValue = s.IsRedacted ? null : Clean(s.DefaultValue) })));
    }
    return _db.ExecuteInTransactionAsync(commands, ct);
  }

  /// <summary>
  /// Returns null when the agent has no state row. Otherwise it joins the stored values to the
  /// model's catalog in memory by exact setting name, then sorts them by name ignoring case.
  /// </summary>
  public async Task<BiosAgentState?> GetAgentAsync(Guid agentId, CancellationToken ct) {
    var id = new { AgentId = agentId.ToString() };
    var state = (await _db.QueryAsync<StateRow>(
      "SELECT AgentId, Status, Vendor, Manufacturer, Model, BiosVersion, Reason, PasswordsJson, CollectedAt FROM Mod_bios_AgentState WHERE AgentId = @AgentId", id, ct)).FirstOrDefault();
    if (state is null) return null;

    var values = await _db.QueryAsync<ValueRow>("SELECT SettingName, Value, IsRedacted FROM Mod_bios_AgentSettings WHERE AgentId = @AgentId", id, ct);
    // An agent with no vendor never fed the catalog, so an empty lookup is used. The model falls
    // back to UnknownModel, matching the key SaveAsync wrote.
    var catalog = state.Vendor is null ? new Dictionary<string, BiosCatalogEntry>()
                                       : (await GetCatalogAsync(state.Vendor, state.Model ?? UnknownModel, ct))
                                         .ToDictionary(c => c.Name, StringComparer.Ordinal);
    // A value with no catalog entry still comes back, typed Unknown, with no possible values and
    // both flags false.
    var settings = values.Select(v => catalog.TryGetValue(v.SettingName, out var c)
        ? new BiosAgentSetting(v.SettingName, v.Value, v.IsRedacted != 0, c.Type, c.PossibleValues, c.IsReadOnly, c.RequiresPhysicalPresence, c.Path, c.MinLength, c.MaxLength, c.LowerBound, c.UpperBound, c.DisplayName, c.DefaultValue)
        : new BiosAgentSetting(v.SettingName, v.Value, v.IsRedacted != 0, BiosSettingType.Unknown, Array.Empty<string>(), false, false))
      .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

    // A status text that doesn't parse is reported as Error instead of throwing.
    return new BiosAgentState(agentId, Enum.TryParse<BiosReportStatus>(state.Status, out var status) ? status : BiosReportStatus.Error,
      state.Vendor, state.Manufacturer, state.Model, state.BiosVersion, state.Reason, Passwords(state.PasswordsJson), Stamp(state.CollectedAt), settings);
  }

  /// <summary>
  /// An empty input returns at once with no query. Agents without a state row are simply missing
  /// from the result. Rows whose AgentId is not a GUID are dropped, and an unreadable CollectedAt
  /// becomes DateTime.MinValue.
  /// </summary>
  public async Task<IReadOnlyDictionary<Guid, DateTime>> GetCollectedAtAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct) {
    if (agentIds.Count == 0) return new Dictionary<Guid, DateTime>();
    var rows = await _db.QueryAsync<StateRow>("SELECT AgentId, CollectedAt FROM Mod_bios_AgentState WHERE AgentId IN @AgentIds",
      new { AgentIds = agentIds.Select(a => a.ToString()).Distinct().ToArray() }, ct);
    return rows.Where(r => Guid.TryParse(r.AgentId, out _)).ToDictionary(r => Guid.Parse(r.AgentId), r => Stamp(r.CollectedAt));
  }

  /// <summary>
  /// Models come from the catalog, grouped per vendor and model. Agents are counted only when their
  /// current status is Supported, and they are matched in memory ignoring case, with a null model
  /// treated as UnknownModel. For example, three supported agents on versions "1.2", null and "1.2"
  /// give AgentCount 3 and versions ["1.2"].
  /// </summary>
  public async Task<IReadOnlyList<BiosModelSummary>> GetModelsAsync(CancellationToken ct) {
    var models = await _db.QueryAsync<ModelRow>(
      """
      SELECT Vendor, Model, COUNT(*) AS SettingCount, MIN(FirstSeen) AS FirstSeen, MAX(LastSeen) AS LastSeen
      FROM Mod_bios_SettingCatalog GROUP BY Vendor, Model
      """, null, ct);
    var agents = await _db.QueryAsync<StateRow>("SELECT Vendor, Model, BiosVersion FROM Mod_bios_AgentState WHERE Status = 'Supported'", null, ct);
    return models.Select(m => {
        var owned = agents.Where(a => Same(a.Vendor, m.Vendor) && Same(a.Model ?? UnknownModel, m.Model)).ToList();
        var versions = owned.Select(a => a.BiosVersion).OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        return new BiosModelSummary(m.Vendor, m.Model, (int)m.SettingCount, owned.Count, versions, Stamp(m.FirstSeen), Stamp(m.LastSeen));
      })
      .OrderBy(m => m.Vendor, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Model, StringComparer.OrdinalIgnoreCase)
      .ToList();
  }

  /// <summary>
  /// A null or blank vendor or model means "no filter". The null-forgiving operator only silences
  /// the compiler: Clean can still return null, and the checks below rely on that.
  /// </summary>
  public async Task<IReadOnlyList<BiosCatalogEntry>> GetCatalogAsync(string? vendor, string? model, CancellationToken ct) {
    vendor = Clean(vendor)!;
    model = Clean(model)!;
    var sql =
      """
      SELECT Vendor, Model, SettingName, DataType, PossibleValuesJson, IsReadOnly, RequiresPhysicalPresence, Path,
             MinLength, MaxLength, LowerBound, UpperBound, LastBiosVersion, FirstSeen, LastSeen, DisplayName, DefaultValue
      FROM Mod_bios_SettingCatalog WHERE 1 = 1
      """;
    // The constant "1 = 1" lets each optional filter be added with AND. Matching uses LOWER on
    // both sides, so "dell" finds catalog rows stored as "Dell".
    if (vendor is not null) sql += " AND LOWER(Vendor) = LOWER(@Vendor)";
    if (model is not null) sql += " AND LOWER(Model) = LOWER(@Model)";

    return (await _db.QueryAsync<CatalogRow>(sql, new { Vendor = vendor, Model = model }, ct))
      .Select(r => new BiosCatalogEntry(r.Vendor, r.Model, r.SettingName,
        Enum.TryParse<BiosSettingType>(r.DataType, out var type) ? type : BiosSettingType.Unknown,
        Values(r.PossibleValuesJson), r.IsReadOnly != 0, r.RequiresPhysicalPresence != 0, r.Path,
        r.MinLength is { } min ? (int)min : null, r.MaxLength is { } max ? (int)max : null, r.LowerBound, r.UpperBound,
        r.LastBiosVersion, Stamp(r.FirstSeen), Stamp(r.LastSeen), r.DisplayName, r.DefaultValue))
      .OrderBy(r => r.Vendor, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Model, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
      .ToList();
  }

  /// <summary>
  /// Only the three listed statuses are counted. A status with no rows counts as 0, and any other
  /// stored status text is ignored.
  /// </summary>
  public async Task<BiosFleetSummary> GetFleetSummaryAsync(CancellationToken ct) {
    var rows = await _db.QueryAsync<CountRow>("SELECT Status, COUNT(*) AS Total FROM Mod_bios_AgentState GROUP BY Status", null, ct);
    int Count(BiosReportStatus s) => (int)(rows.FirstOrDefault(r => r.Status == s.ToString())?.Total ?? 0);
    return new BiosFleetSummary(Count(BiosReportStatus.Supported), Count(BiosReportStatus.NotSupported), Count(BiosReportStatus.Error));
  }

  /// <summary>
  /// A null agentIds means every agent. An empty collection means none and skips the query, since
  /// an empty IN list would not select anything useful.
  /// </summary>
  public async Task<IReadOnlyList<BiosAgentSummary>> GetAgentSummariesAsync(IReadOnlyCollection<Guid>? agentIds, CancellationToken ct) {
    if (agentIds is not null && agentIds.Count == 0) return Array.Empty<BiosAgentSummary>();
    var sql = "SELECT AgentId, Status, Vendor, Manufacturer, Model, BiosVersion, Reason, CollectedAt FROM Mod_bios_AgentState";
    if (agentIds is not null) sql += " WHERE AgentId IN @AgentIds";
    return (await _db.QueryAsync<StateRow>(sql, new { AgentIds = agentIds?.Select(a => a.ToString()).Distinct().ToArray() }, ct))
      .Where(r => Guid.TryParse(r.AgentId, out _))
      .Select(r => new BiosAgentSummary(Guid.Parse(r.AgentId),
        Enum.TryParse<BiosReportStatus>(r.Status, out var status) ? status : BiosReportStatus.Error,
        r.Vendor, r.Manufacturer, r.Model, r.BiosVersion, r.Reason, Stamp(r.CollectedAt)))
      .ToList();
  }

  /// <summary>
  /// The same null-versus-empty rule holds for agentIds. An empty names list also returns an empty
  /// result. An agent that has none of the requested settings gets no entry at all. SaveAsync
  /// writes each trimmed name once per agent, so the per-agent dictionary does not meet the same
  /// key twice.
  /// </summary>
  public async Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, BiosCurrentValue>>> GetValuesAsync(
      IReadOnlyCollection<Guid>? agentIds, IReadOnlyCollection<string> names, CancellationToken ct) {
    var result = new Dictionary<Guid, IReadOnlyDictionary<string, BiosCurrentValue>>();
    if (names.Count == 0 || agentIds is not null && agentIds.Count == 0) return result;
    var sql = "SELECT AgentId, SettingName, Value, IsRedacted FROM Mod_bios_AgentSettings WHERE SettingName IN @Names";
    if (agentIds is not null) sql += " AND AgentId IN @AgentIds";
    var rows = (await _db.QueryAsync<ValueRow>(sql, new { Names = names.Distinct(StringComparer.Ordinal).ToArray(), AgentIds = agentIds?.Select(a => a.ToString()).Distinct().ToArray() }, ct))
      .Where(r => Guid.TryParse(r.AgentId, out _));
    foreach (var group in rows.GroupBy(r => Guid.Parse(r.AgentId)))
      result[group.Key] = group.ToDictionary(r => r.SettingName, r => new BiosCurrentValue(r.Value, r.IsRedacted != 0), StringComparer.Ordinal);
    return result;
  }

  /// <summary>
  /// Counts, for each setting name, how many supported agents of this vendor and model hold each
  /// value. Passing "(unknown)" as the model selects agents with no stored model. Within a name,
  /// the most common value comes first; for example, 7 agents on "Enabled" and 3 on "Disabled" list
  /// "Enabled" first, and ties fall back to ordinal value order.
  /// </summary>
  public async Task<IReadOnlyDictionary<string, IReadOnlyList<BiosFleetValue>>> GetFleetValuesAsync(string vendor, string model, CancellationToken ct) {
    var rows = await _db.QueryAsync<FleetValueRow>(
      """
      SELECT s.SettingName, s.Value, s.IsRedacted, COUNT(*) AS Agents
      FROM Mod_bios_AgentSettings s INNER JOIN Mod_bios_AgentState a ON a.AgentId = s.AgentId
      WHERE a.Status = 'Supported' AND LOWER(a.Vendor) = LOWER(@Vendor) AND LOWER(COALESCE(a.Model, @Unknown)) = LOWER(@Model)
      GROUP BY s.SettingName, s.Value, s.IsRedacted
      """, new { Vendor = vendor, Model = model, Unknown = UnknownModel }, ct);
    return rows.GroupBy(r => r.SettingName, StringComparer.Ordinal).ToDictionary(g => g.Key,
      g => (IReadOnlyList<BiosFleetValue>)g.Select(r => new BiosFleetValue(r.IsRedacted != 0 ? null : r.Value, r.IsRedacted != 0, (int)r.Agents))
        .OrderByDescending(v => v.Agents).ThenBy(v => v.Value, StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
  }

  /// <summary>
  /// Collects every setting name redacted on any agent of the vendor, whatever that agent's model
  /// or status.
  /// </summary>
  public async Task<IReadOnlySet<string>> GetWithheldNamesAsync(string vendor, CancellationToken ct) {
    var names = await _db.QueryAsync<string>(
      """
      SELECT DISTINCT s.SettingName FROM Mod_bios_AgentSettings s INNER JOIN Mod_bios_AgentState a ON a.AgentId = s.AgentId
      WHERE s.IsRedacted = 1 AND LOWER(a.Vendor) = LOWER(@Vendor)
      """, new { Vendor = vendor }, ct);
    return names.ToHashSet(StringComparer.Ordinal);
  }

  /// <summary>
  /// Drops blank names, trims the rest and keeps the first report for each trimmed name. For
  /// example, " Boot Mode" followed by "Boot Mode" gives one entry named "Boot Mode" taken from the
  /// first. Grouping is case-sensitive, so "boot mode" would stay a separate setting.
  /// </summary>
  private static IReadOnlyList<BiosSettingReport> Distinct(IReadOnlyList<BiosSettingReport> settings)
    => (settings ?? Array.Empty<BiosSettingReport>())
      .Where(s => !string.IsNullOrWhiteSpace(s.Name))
      .GroupBy(s => s.Name.Trim(), StringComparer.Ordinal).Select(g => g.First() with { Name = g.Key })
      .ToList();

  private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
  private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

  /// <summary>
  /// Null, empty or malformed JSON and a JSON null literal all give an empty list, so one bad
  /// catalog row does not fail the whole read.
  /// </summary>
  private static IReadOnlyList<string> Values(string? json) {
    if (string.IsNullOrEmpty(json)) return Array.Empty<string>();
    try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
    catch (JsonException) { return Array.Empty<string>(); }
  }

  /// <summary>
  /// Uses the same BiosWire.Json options that SaveAsync serialized with. Missing or unreadable JSON
  /// gives an empty list.
  /// </summary>
  private static IReadOnlyList<BiosPasswordReport> Passwords(string? json) {
    if (string.IsNullOrEmpty(json)) return Array.Empty<BiosPasswordReport>();
    try { return JsonSerializer.Deserialize<List<BiosPasswordReport>>(json, BiosWire.Json) ?? new List<BiosPasswordReport>(); }
    catch (JsonException) { return Array.Empty<BiosPasswordReport>(); }
  }

  /// <summary>
  /// Only text in exactly DateFormat parses. Anything else, null included, becomes
  /// DateTime.MinValue.
  /// </summary>
  private static DateTime Stamp(string? text) => DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
    ? value : DateTime.MinValue;

  /// <summary>
  /// Shared by queries that select different column subsets. Properties a query doesn't select keep
  /// their defaults, so AgentId and Status are "" in GetModelsAsync.
  /// </summary>
  private sealed class StateRow {
    public string AgentId { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Vendor { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? BiosVersion { get; set; }
    public string? Reason { get; set; }
    public string? PasswordsJson { get; set; }
    public string? CollectedAt { get; set; }
  }

  private sealed class FleetValueRow {
    public string SettingName { get; set; } = "";
    public string? Value { get; set; }
    /// <summary>
    /// Flags are stored as 0/1 integers and read as long. Code tests them with != 0.
    /// </summary>
    public long IsRedacted { get; set; }
    /// <summary>
    /// COUNT(*) comes back as a long and is narrowed to int when it is returned.
    /// </summary>
    public long Agents { get; set; }
  }

  private sealed class ValueRow {
    public string AgentId { get; set; } = "";
    public string SettingName { get; set; } = "";
    public string? Value { get; set; }
    public long IsRedacted { get; set; }
  }

  /// <summary>
  /// One row per vendor and model group. SettingCount is the number of catalog names seen for that
  /// model.
  /// </summary>
  private sealed class ModelRow {
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public long SettingCount { get; set; }
    public string? FirstSeen { get; set; }
    public string? LastSeen { get; set; }
  }

  /// <summary>
  /// Mirrors the catalog columns. Flags are 0/1 longs, and lengths and bounds are nullable because
  /// a setting may not have them.
  /// </summary>
  private sealed class CatalogRow {
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public string SettingName { get; set; } = "";
    public string DataType { get; set; } = "";
    public string? PossibleValuesJson { get; set; }
    public long IsReadOnly { get; set; }
    public long RequiresPhysicalPresence { get; set; }
    public string? Path { get; set; }
    public long? MinLength { get; set; }
    public long? MaxLength { get; set; }
    public long? LowerBound { get; set; }
    public long? UpperBound { get; set; }
    public string? LastBiosVersion { get; set; }
    public string? FirstSeen { get; set; }
    public string? LastSeen { get; set; }
    public string? DisplayName { get; set; }
    public string? DefaultValue { get; set; }
  }

  /// <summary>
  /// One row per distinct status text, with the number of agents that have it.
  /// </summary>
  private sealed class CountRow {
    public string Status { get; set; } = "";
    public long Total { get; set; }
  }
}

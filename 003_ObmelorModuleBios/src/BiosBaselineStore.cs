/*
 * Stores baselines in two tables through the module database: one row per baseline keyed by its
 * Guid as text, and one settings row per attribute that points back at that id. Create and update
 * each build a list of commands, run them in one transaction, then read the baseline back through
 * GetAsync, so the caller gets what was stored rather than what was sent. Reads turn rows into
 * BiosBaseline records through ToBaseline. Timestamps are kept as invariant-culture text in
 * DateFormat, so writing and parsing must use the same pattern.
 */
using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>
/// Reads and writes <c>Mod_bios_Baselines</c> and <c>Mod_bios_BaselineSettings</c> - the board's own tables, through
/// the module's own <see cref="IModuleDb" />.
/// </summary>
public sealed class BiosBaselineStore : IBiosBaselineStore
{
	private readonly IModuleDb _db;

	public BiosBaselineStore(IModuleDb db) => _db = db;

	/// <summary>
	/// Second precision only, so a stamp read back has lost any fraction of a second that the
	/// passed DateTime carried.
	/// </summary>
	private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

	/// <summary>
	/// Mirrors the baseline columns as the database returns them: the id as Guid text, Enabled as a
	/// 0/1 integer, and the stamps as text that may be null.
	/// </summary>
	private sealed class BaselineRow
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string? Description { get; set; }
		public string Vendor { get; set; } = "";
		public string ModelMatch { get; set; } = "";
		public long Enabled { get; set; }
		public string? CreatedAt { get; set; }
		public string CreatedBy { get; set; } = "";
		public string? UpdatedAt { get; set; }
		public string UpdatedBy { get; set; } = "";
	}

	private sealed class SettingRow
	{
		public string BaselineId { get; set; } = "";
		public string SettingName { get; set; } = "";
		public string DesiredValue { get; set; } = "";
	}

	public async Task<IReadOnlyList<BiosBaseline>> GetAllAsync(CancellationToken ct)
	{
		IReadOnlyList<BaselineRow> rows = await _db.QueryAsync<BaselineRow>(
			"SELECT Id, Name, Description, Vendor, ModelMatch, Enabled, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy FROM Mod_bios_Baselines", null, ct);
		IReadOnlyList<SettingRow> settings = await _db.QueryAsync<SettingRow>(
			"SELECT BaselineId, SettingName, DesiredValue FROM Mod_bios_BaselineSettings", null, ct);
		// Grouped once rather than filtered per baseline - one pass over the settings, not one per row.
		ILookup<string, SettingRow> byBaseline = settings.ToLookup(s => s.BaselineId, StringComparer.OrdinalIgnoreCase);
		// The lookup matches BaselineId to Id case-blind, so a Guid stored in another case still
		// finds its settings. A baseline with no settings rows gets an empty group, and so an
		// empty map.
		return rows.Select(r => ToBaseline(r, byBaseline[r.Id])).OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();
	}

	public async Task<BiosBaseline?> GetAsync(Guid id, CancellationToken ct)
	{
		// One anonymous object binds @Id for both queries below.
		var key = new { Id = id.ToString() };
		IReadOnlyList<BaselineRow> rows = await _db.QueryAsync<BaselineRow>(
			"SELECT Id, Name, Description, Vendor, ModelMatch, Enabled, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy FROM Mod_bios_Baselines WHERE Id = @Id",
			key, ct);
		BaselineRow? row = rows.FirstOrDefault();
		if (row is null)
		{
			return null;
		}

		IReadOnlyList<SettingRow> settings = await _db.QueryAsync<SettingRow>(
			"SELECT BaselineId, SettingName, DesiredValue FROM Mod_bios_BaselineSettings WHERE BaselineId = @Id",
			key, ct);
		return ToBaseline(row, settings);
	}

	public async Task<BiosBaseline> CreateAsync(BiosBaselineRequest request, string user, DateTime at, CancellationToken ct)
	{
		Guid id = Guid.NewGuid();
		string stamp = at.ToString(DateFormat, CultureInfo.InvariantCulture);
		var commands = new List<ModuleDbCommand>
		{
			new(
				"""
				INSERT INTO Mod_bios_Baselines (Id, Name, Description, Vendor, ModelMatch, Enabled, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
				VALUES (@Id, @Name, @Description, @Vendor, @ModelMatch, @Enabled, @At, @User, @At, @User)
				""",
				Row(id, request, stamp, user)),
		};
		commands.AddRange(SettingCommands(id, request));
		await _db.ExecuteInTransactionAsync(commands, ct);
		// Reading back returns the trimmed name, vendor and pattern and the second-precision
		// stamps, as stored.
		return (await GetAsync(id, ct))!;
	}

	public async Task<BiosBaseline?> UpdateAsync(Guid id, BiosBaselineRequest request, string user, DateTime at, CancellationToken ct)
	{
		// A missing id returns null before any command runs, so nothing is written for a baseline
		// that isn't there.
		if (await GetAsync(id, ct) is null)
		{
			return null;
		}

		// The CreatedAt/CreatedBy columns keep whatever is on the row - a baseline's who and when is who MADE it - and
		// the whole change goes in one transaction, the settings replaced whole.
		string stamp = at.ToString(DateFormat, CultureInfo.InvariantCulture);
		var commands = new List<ModuleDbCommand>
		{
			new(
				"""
				UPDATE Mod_bios_Baselines SET Name = @Name, Description = @Description, Vendor = @Vendor, ModelMatch = @ModelMatch,
				    Enabled = @Enabled, UpdatedAt = @At, UpdatedBy = @User WHERE Id = @Id
				""",
				Row(id, request, stamp, user)),
			new("DELETE FROM Mod_bios_BaselineSettings WHERE BaselineId = @Id",
				new { Id = id.ToString() }),
		};
		// These inserts come after the DELETE in the same list, so a setting left out of the
		// request is gone and a kept one is not stored twice.
		commands.AddRange(SettingCommands(id, request));
		await _db.ExecuteInTransactionAsync(commands, ct);
		return await GetAsync(id, ct);
	}

	public async Task<bool> DeleteAsync(Guid id, CancellationToken ct)
	{
		// The affected-row count decides the result: zero means no baseline had that id.
		int removed = await _db.ExecuteAsync("DELETE FROM Mod_bios_Baselines WHERE Id = @Id", new { Id = id.ToString() }, ct);
		return removed > 0;
	}

	private static object Row(Guid id, BiosBaselineRequest r, string at, string user) =>
		new
		{
			Id = id.ToString(),
			Name = r.Name.Trim(),
			Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim(),
			Vendor = r.Vendor.Trim(),
			ModelMatch = r.ModelMatch.Trim(),
			Enabled = r.Enabled ? 1 : 0,
			At = at,
			User = user,
		};

	/// <summary>
	/// One INSERT per setting. A null map yields no commands, and names and values go in untrimmed.
	/// </summary>
	private static IEnumerable<ModuleDbCommand> SettingCommands(Guid id, BiosBaselineRequest r) =>
		(r.Settings ?? new Dictionary<string, string>()).Select(s => new ModuleDbCommand(
			"INSERT INTO Mod_bios_BaselineSettings (BaselineId, SettingName, DesiredValue) VALUES (@BaselineId, @SettingName, @DesiredValue)",
			new { BaselineId = id.ToString(), SettingName = s.Key, DesiredValue = s.Value }));

	private static BiosBaseline ToBaseline(BaselineRow r, IEnumerable<SettingRow> settings) =>
		new(
			Guid.Parse(r.Id),
			r.Name,
			r.Description,
			r.Vendor,
			r.ModelMatch,
			r.Enabled != 0,
			settings.ToDictionary(s => s.SettingName, s => s.DesiredValue, StringComparer.Ordinal),
			Stamp(r.CreatedAt),
			r.CreatedBy,
			Stamp(r.UpdatedAt),
			r.UpdatedBy);

	/// <summary>
	/// Null or malformed text fails the exact parse and gives DateTime.MinValue, so a baseline
	/// still loads when a stamp can't be read.
	/// </summary>
	private static DateTime Stamp(string? text) =>
		DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
			? value
			: DateTime.MinValue;
}

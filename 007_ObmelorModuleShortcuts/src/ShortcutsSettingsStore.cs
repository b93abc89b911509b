using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Shortcuts;

/// <summary>Reads and writes the single shortcuts settings row (Id 1, seeded by the migration).</summary>
public sealed class ShortcutsSettingsStore : IShortcutsSettingsStore
{
    private readonly IModuleDb _db;

    public ShortcutsSettingsStore(IModuleDb db) => _db = db;

    public async Task<ShortcutsSettings> GetAsync(CancellationToken ct)
    {
        var row = (await _db.QueryAsync<SettingsRow>(
            "SELECT EnforcementEnabled, LeaseDays FROM Mod_shortcuts_Settings WHERE Id = 1", null, ct)).FirstOrDefault();
        // A missing row reads as the seeded defaults: enforcement off, a 14-day lease.
        return row is null ? new ShortcutsSettings(false, 14) : new ShortcutsSettings(row.EnforcementEnabled != 0, (int)row.LeaseDays);
    }

    public Task SetAsync(ShortcutsSettings settings, CancellationToken ct) =>
        _db.ExecuteAsync(
            "INSERT INTO Mod_shortcuts_Settings (Id, EnforcementEnabled, LeaseDays) VALUES (1, @E, @L) " +
            "ON CONFLICT (Id) DO UPDATE SET EnforcementEnabled = excluded.EnforcementEnabled, LeaseDays = excluded.LeaseDays",
            new { E = settings.EnforcementEnabled ? 1 : 0, L = settings.LeaseDays }, ct);

    private sealed class SettingsRow
    {
        public long EnforcementEnabled { get; set; }
        public long LeaseDays { get; set; }
    }
}

using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Power;

/// <summary>Reads and writes <c>Mod_power_Settings</c>.</summary>
/// <remarks>
/// <para>
/// Both flags default to <c>false</c> and an absent row means exactly that - enforcement is
/// opt-in per deployment.
/// </para>
/// <para>The two flags are written independently so turning one on does not clobber the other.</para>
/// </remarks>
public sealed class PowerSettingsStore : IPowerSettingsStore
{
    private readonly IModuleDb _db;

    public PowerSettingsStore(IModuleDb db) => _db = db;

    public async Task<PowerSettings> GetAsync(CancellationToken ct)
    {
        // The settings table holds at most one row, always with Id 1; the queries and upserts
        // address nothing else.
        var row = (await _db.QueryAsync<SettingsRow>(
            "SELECT EnforcementEnabled, AutoConvergeEnabled FROM Mod_power_Settings WHERE Id = 1", ct: ct)).FirstOrDefault();

        // Flags are stored as integers, so any non-zero value reads as on.
        return row is null ? new PowerSettings(false, false)
            : new PowerSettings(row.EnforcementEnabled != 0, row.AutoConvergeEnabled != 0);
    }

    /// <summary>
    /// The upsert names only one column, so a first insert leaves the other flag at its column
    /// default and a later update touches only this flag.
    /// </summary>
    public Task SetEnforcementEnabledAsync(bool enabled, CancellationToken ct) => _db.ExecuteAsync(@"INSERT INTO Mod_power_Settings (Id, EnforcementEnabled) VALUES (1, @Enabled)
ON CONFLICT (Id) DO UPDATE SET EnforcementEnabled = excluded.EnforcementEnabled",
        new { Enabled = enabled ? 1 : 0 },
        ct);

    public Task SetAutoConvergeEnabledAsync(bool enabled, CancellationToken ct) => _db.ExecuteAsync(@"INSERT INTO Mod_power_Settings (Id, AutoConvergeEnabled) VALUES (1, @Enabled)
ON CONFLICT (Id) DO UPDATE SET AutoConvergeEnabled = excluded.AutoConvergeEnabled",
        new { Enabled = enabled ? 1 : 0 },
        ct);

    private sealed class SettingsRow
    {
        public long EnforcementEnabled { get; set; }
        public long AutoConvergeEnabled { get; set; }
    }
}

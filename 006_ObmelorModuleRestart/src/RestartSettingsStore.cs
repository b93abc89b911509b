/*
 * Keeps restart settings in the one row of Mod_restart_Settings with Id 1. GetAsync reads that
 * row, and each setter upserts a single column through ON CONFLICT, so the first write of either
 * setting creates the row by inserting only that column.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Restart;

/// <summary>
/// Reads and writes the single restart settings row.
/// </summary>
public sealed class RestartSettingsStore : IRestartSettingsStore
{
    private readonly IModuleDb _db;

    public RestartSettingsStore(IModuleDb db) => _db = db;

    public async Task<RestartSettings> GetAsync(CancellationToken ct)
    {
        var row = (await _db.QueryAsync<SettingsRow>(
            "SELECT EnforcementEnabled, LeaseDays FROM Mod_restart_Settings WHERE Id = 1",
            null, ct)).FirstOrDefault();
        return row is null
            // A missing row means "not configured", not an error: enforcement off, a 14-day lease.
            ? new RestartSettings(false, 14)
            : new RestartSettings(row.EnforcementEnabled != 0, (int)row.LeaseDays);
    }

    /// <summary>
    /// true is stored as 1 and false as 0, which matches the != 0 test in GetAsync.
    /// </summary>
    public Task SetEnforcementEnabledAsync(bool enabled, CancellationToken ct) =>
        _db.ExecuteAsync(
            "INSERT INTO Mod_restart_Settings (Id, EnforcementEnabled) VALUES (1, @V) " +
            "ON CONFLICT (Id) DO UPDATE SET EnforcementEnabled = excluded.EnforcementEnabled",
            new { V = enabled ? 1 : 0 }, ct);

    public Task SetLeaseDaysAsync(int days, CancellationToken ct) =>
        _db.ExecuteAsync(
            "INSERT INTO Mod_restart_Settings (Id, LeaseDays) VALUES (1, @V) " +
            "ON CONFLICT (Id) DO UPDATE SET LeaseDays = excluded.LeaseDays",
            new { V = days }, ct);

    /// <summary>
    /// Both columns are mapped as long and narrowed in GetAsync: LeaseDays by an int cast, and
    /// EnforcementEnabled by comparing it with zero.
    /// </summary>
    private sealed class SettingsRow
    {
        public long EnforcementEnabled { get; set; }
        public long LeaseDays { get; set; }
    }
}

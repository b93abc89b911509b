/*
 * Reads and writes the single settings row, Id 1. GetAsync maps the integer flags to booleans and
 * falls back to a default settings object when no row comes back. SaveAsync checks the rotation
 * period, turns blank compliance ids into null and trims the rest, reads the current row, and
 * updates it. It then writes an audit entry for each of two kinds of change, found by comparing
 * the old values with the new.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>All SQL on <c>Mod_bitlocker_Settings</c>; a change of the enforcement switch or of the compliance baseline is audited.</summary>
public sealed class BitlockerSettingsStore : IBitlockerSettingsStore
{
    private readonly IModuleDb _db;
    private readonly ILogger<BitlockerSettingsStore> _logger;
    private readonly IAuditProvider? _audit;

    public BitlockerSettingsStore(IModuleDb db, ILogger<BitlockerSettingsStore> logger, IAuditProvider? audit = null)
    {
        _db = db;
        _logger = logger;
        _audit = audit;
    }

    public async Task<BitlockerSettings> GetAsync(CancellationToken ct = default)
    {
        var rows = await _db.QueryAsync<Row>("""
            SELECT EnforcementEnabled, RotationEnabled, RotationDays, ComplianceBaselineId, ComplianceCollectionId
            FROM Mod_bitlocker_Settings WHERE Id = 1
            """, null, ct);
        // Migration 006 seeds the row; a missing one reads as the seeded defaults.
        return rows.Select(r => new BitlockerSettings(r.EnforcementEnabled != 0, r.RotationEnabled != 0, r.RotationDays,
            r.ComplianceBaselineId, r.ComplianceCollectionId)).FirstOrDefault() ?? new BitlockerSettings(false);
    }

    public async Task<BitlockerSettings> SaveAsync(BitlockerSettings settings, string user, CancellationToken ct = default)
    {
        // The valid range is 1 to 365 inclusive; 0 or 366 throws before anything is read or
        // written.
        if (settings.RotationDays is < 1 or > 365)
            throw new ArgumentException("rotationDays is between 1 and 365.");
        // Blank ids become null and the rest are trimmed, so " pol1 " is stored as "pol1", and " "
        // and null both mean no baseline to the comparisons below.
        settings = settings with
        {
            ComplianceBaselineId = string.IsNullOrWhiteSpace(settings.ComplianceBaselineId) ? null : settings.ComplianceBaselineId.Trim(),
            ComplianceCollectionId = string.IsNullOrWhiteSpace(settings.ComplianceCollectionId) ? null : settings.ComplianceCollectionId.Trim()
        };
        // The old values are read before the update so changes can be detected. Only enforcement
        // and the two compliance ids are compared, so a change to rotation alone writes no audit
        // entry.
        var before = await GetAsync(ct);
        // The UPDATE touches only row 1; when that row is missing nothing is written, yet the
        // normalised settings are still returned.
        await _db.ExecuteAsync("""
            UPDATE Mod_bitlocker_Settings SET EnforcementEnabled = @Enforcement, RotationEnabled = @Rotation, RotationDays = @Days,
                ComplianceBaselineId = @Baseline, ComplianceCollectionId = @Collection
            WHERE Id = 1
            """, new
        {
            Enforcement = settings.EnforcementEnabled ? 1 : 0,
            Rotation = settings.RotationEnabled ? 1 : 0,
            Days = settings.RotationDays,
            Baseline = settings.ComplianceBaselineId,
            Collection = settings.ComplianceCollectionId
        }, ct);
        if (before.EnforcementEnabled != settings.EnforcementEnabled)
            await AuditAsync(BitlockerAuditEvents.EnforcementToggled,
                $"BitLocker enforcement turned {(settings.EnforcementEnabled ? "on" : "off")}.", user, ct);
        // A change to either id writes one entry; in its text a null baseline shows as none and a
        // null collection as all agents.
        if (before.ComplianceBaselineId != settings.ComplianceBaselineId || before.ComplianceCollectionId != settings.ComplianceCollectionId)
            await AuditAsync(BitlockerAuditEvents.ComplianceBaselineChanged,
                $"BitLocker compliance baseline set to policy '{settings.ComplianceBaselineId ?? "none"}' over collection '{settings.ComplianceCollectionId ?? "all agents"}'.",
                user, ct);
        // The caller gets the normalised values, not its own input.
        return settings;
    }

    /// <summary>
    /// Settings entries carry no severity or agent fields, and the resource is always row 1.
    /// </summary>
    private Task AuditAsync(string type, string description, string user, CancellationToken ct) =>
        BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = type,
            Username = user,
            ResourceType = "BitlockerSettings",
            ResourceId = "1",
            Action = "Update",
            Description = description,
            Success = true
        }, ct);

    /// <summary>
    /// Flags are stored as integers; GetAsync reads any nonzero value as true.
    /// </summary>
    private sealed class Row
    {
        public int EnforcementEnabled { get; set; }
        public int RotationEnabled { get; set; }
        public int RotationDays { get; set; }
        public string? ComplianceBaselineId { get; set; }
        public string? ComplianceCollectionId { get; set; }
    }
}

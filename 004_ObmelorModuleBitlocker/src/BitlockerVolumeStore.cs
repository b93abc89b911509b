using System.Globalization;
using System.Text.Json;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// All SQL on <c>Mod_bitlocker_Volumes</c> and <c>Mod_bitlocker_CollectionErrors</c>. Timestamps are text in
/// <c>yyyy/MM/dd HH:mm:ss</c>, like the recovery-key store's.
/// </summary>
public sealed class BitlockerVolumeStore : IBitlockerVolumeStore
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private const string Select = """
        SELECT AgentId, MountPoint, VolumeType, CapacityGb, ConversionStatus, EncryptionPercentage, EncryptionMethod,
               ProtectionStatus, LockStatus, AutoUnlock, ProtectorTypesJson, Readiness, CollectedAt
        FROM Mod_bitlocker_Volumes
        """;

    private readonly IModuleDb _db;

    public BitlockerVolumeStore(IModuleDb db)
    {
        _db = db;
    }

    public Task SaveReportAsync(Guid agentId, BitlockerStatusReport report, DateTime at, CancellationToken ct)
    {
        var agent = agentId.ToString();
        var stamp = Stamp(at);
        // One transaction: the agent's volume list is replaced whole, so a volume it no longer
        // reports goes, and the collection error a good report answers goes with it.
        var commands = new List<ModuleDbCommand>
        {
            new("DELETE FROM Mod_bitlocker_Volumes WHERE AgentId = @AgentId", new { AgentId = agent }),
            new("DELETE FROM Mod_bitlocker_CollectionErrors WHERE AgentId = @AgentId", new { AgentId = agent })
        };
        foreach (var v in report.Volumes.DistinctBy(v => v.MountPoint, StringComparer.OrdinalIgnoreCase))
            commands.Add(new ModuleDbCommand("""
                INSERT INTO Mod_bitlocker_Volumes (AgentId, MountPoint, VolumeType, CapacityGb, ConversionStatus,
                    EncryptionPercentage, EncryptionMethod, ProtectionStatus, LockStatus, AutoUnlock, ProtectorTypesJson,
                    Readiness, CollectedAt)
                VALUES (@AgentId, @MountPoint, @VolumeType, @CapacityGb, @ConversionStatus, @EncryptionPercentage,
                    @EncryptionMethod, @ProtectionStatus, @LockStatus, @AutoUnlock, @ProtectorTypesJson, @Readiness, @At)
                """, new
            {
                AgentId = agent,
                v.MountPoint,
                VolumeType = v.VolumeType.ToString(),
                v.CapacityGb,
                v.ConversionStatus,
                v.EncryptionPercentage,
                v.EncryptionMethod,
                v.ProtectionStatus,
                v.LockStatus,
                AutoUnlock = v.AutoUnlock is { } b ? (int?)(b ? 1 : 0) : null,
                ProtectorTypesJson = JsonSerializer.Serialize(v.ProtectorTypes),
                Readiness = v.Readiness.ToString(),
                At = stamp
            }));
        return _db.ExecuteInTransactionAsync(commands, ct);
    }

    public Task SaveErrorAsync(Guid agentId, string error, DateTime at, CancellationToken ct) =>
        _db.ExecuteAsync("""
            INSERT INTO Mod_bitlocker_CollectionErrors (AgentId, LastError, LastErrorAt) VALUES (@AgentId, @Error, @At)
            ON CONFLICT (AgentId) DO UPDATE SET LastError = excluded.LastError, LastErrorAt = excluded.LastErrorAt
            """, new { AgentId = agentId.ToString(), Error = error, At = Stamp(at) }, ct);

    public async Task<BitlockerVolumesView> GetAsync(Guid agentId, CancellationToken ct)
    {
        var agent = agentId.ToString();
        var rows = await _db.QueryAsync<Row>(Select + " WHERE AgentId = @AgentId ORDER BY MountPoint", new { AgentId = agent }, ct);
        var errors = await _db.QueryAsync<ErrorRow>(
            "SELECT LastError, LastErrorAt FROM Mod_bitlocker_CollectionErrors WHERE AgentId = @AgentId", new { AgentId = agent }, ct);
        var error = errors.Select(e => new BitlockerCollectionError(e.LastError, Parse(e.LastErrorAt))).FirstOrDefault();
        return new BitlockerVolumesView(rows.Select(ToVolume).ToList(), error);
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<BitlockerVolume>>> GetManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        if (agentIds.Count == 0)
            return new Dictionary<Guid, IReadOnlyList<BitlockerVolume>>();
        var rows = await _db.QueryAsync<Row>(Select + " WHERE AgentId IN @AgentIds ORDER BY AgentId, MountPoint",
            new { AgentIds = agentIds.Select(id => id.ToString()).Distinct().ToArray() }, ct);
        return rows.Select(ToVolume)
            .GroupBy(v => v.AgentId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<BitlockerVolume>)g.ToList());
    }

    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static DateTime Parse(string stamp) => DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    private static BitlockerVolume ToVolume(Row r) => new(
        Guid.Parse(r.AgentId),
        new BitlockerVolumeStatusDto(
            r.MountPoint,
            Enum.Parse<BitlockerVolumeType>(r.VolumeType),
            r.CapacityGb,
            r.ConversionStatus,
            r.EncryptionPercentage,
            r.EncryptionMethod,
            r.ProtectionStatus,
            r.LockStatus,
            r.AutoUnlock is { } b ? b != 0 : null,
            JsonSerializer.Deserialize<List<string>>(r.ProtectorTypesJson) ?? [],
            Enum.Parse<BitlockerReadiness>(r.Readiness)),
        Parse(r.CollectedAt));

    private sealed class Row
    {
        public string AgentId { get; set; } = "";
        public string MountPoint { get; set; } = "";
        public string VolumeType { get; set; } = "";
        public double? CapacityGb { get; set; }
        public string? ConversionStatus { get; set; }
        public double? EncryptionPercentage { get; set; }
        public string? EncryptionMethod { get; set; }
        public string? ProtectionStatus { get; set; }
        public string? LockStatus { get; set; }
        public int? AutoUnlock { get; set; }
        public string ProtectorTypesJson { get; set; } = "[]";
        public string Readiness { get; set; } = "";
        public string CollectedAt { get; set; } = "";
    }

    private sealed class ErrorRow
    {
        public string LastError { get; set; } = "";
        public string LastErrorAt { get; set; } = "";
    }
}

using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>All SQL on <c>Mod_bitlocker_ProtectOps</c>.</summary>
public sealed class BitlockerProtectOpStore : IBitlockerProtectOpStore
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private const string Select = """
        SELECT AgentId, Kind, State, Reason, StartedBy, StartedAt, UpdatedAt, AutoPolicy, AutoFailures, NextAutoAt, TpmReadiness,
               EncryptPercent, EncryptingSince
        FROM Mod_bitlocker_ProtectOps
        """;

    private readonly IModuleDb _db;

    public BitlockerProtectOpStore(IModuleDb db)
    {
        _db = db;
    }

    public async Task<BitlockerProtectOp?> GetAsync(Guid agentId, CancellationToken ct = default) =>
        (await _db.QueryAsync<Row>(Select + " WHERE AgentId = @AgentId", new { AgentId = agentId.ToString() }, ct)).Select(ToOp).FirstOrDefault();

    public async Task<IReadOnlyList<BitlockerProtectOp>> GetRunningAsync(string kind, CancellationToken ct = default) =>
        (await _db.QueryAsync<Row>(Select + " WHERE Kind = @Kind AND State IN @States", new
        {
            Kind = kind,
            States = new[] { BitlockerProtectOp.AwaitingEscrow, BitlockerProtectOp.Protecting, BitlockerProtectOp.Encrypting }
        }, ct)).Select(ToOp).ToList();

    public Task UpsertAsync(BitlockerProtectOp op, CancellationToken ct = default) => _db.ExecuteAsync("""
        INSERT INTO Mod_bitlocker_ProtectOps (AgentId, Kind, State, Reason, StartedBy, StartedAt, UpdatedAt, AutoPolicy, AutoFailures,
            NextAutoAt, TpmReadiness, EncryptPercent, EncryptingSince)
        VALUES (@AgentId, @Kind, @State, @Reason, @StartedBy, @StartedAt, @UpdatedAt, @AutoPolicy, @AutoFailures, @NextAutoAt,
            @TpmReadiness, @EncryptPercent, @EncryptingSince)
        ON CONFLICT (AgentId) DO UPDATE SET Kind = excluded.Kind, State = excluded.State, Reason = excluded.Reason,
            StartedBy = excluded.StartedBy, StartedAt = excluded.StartedAt, UpdatedAt = excluded.UpdatedAt, AutoPolicy = excluded.AutoPolicy,
            AutoFailures = excluded.AutoFailures, NextAutoAt = excluded.NextAutoAt, TpmReadiness = excluded.TpmReadiness,
            EncryptPercent = excluded.EncryptPercent, EncryptingSince = excluded.EncryptingSince
        """, new
    {
        AgentId = op.AgentId.ToString(),
        op.Kind,
        op.State,
        op.Reason,
        op.StartedBy,
        StartedAt = Stamp(op.StartedAt),
        UpdatedAt = Stamp(op.UpdatedAt),
        op.AutoPolicy,
        op.AutoFailures,
        NextAutoAt = Stamp(op.NextAutoAt),
        op.TpmReadiness,
        op.EncryptPercent,
        EncryptingSince = Stamp(op.EncryptingSince)
    }, ct);

    private static string? Stamp(DateTime? at) => at?.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static DateTime? Parse(string? stamp) =>
        stamp is null ? null : DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    private static BitlockerProtectOp ToOp(Row r) => new(
        Guid.Parse(r.AgentId), r.Kind, r.State, r.Reason, r.StartedBy, Parse(r.StartedAt)!.Value, Parse(r.UpdatedAt)!.Value,
        r.AutoPolicy, r.AutoFailures, Parse(r.NextAutoAt), r.TpmReadiness, r.EncryptPercent, Parse(r.EncryptingSince));

    private sealed class Row
    {
        public string AgentId { get; set; } = "";
        public string Kind { get; set; } = "";
        public string State { get; set; } = "";
        public string? Reason { get; set; }
        public string StartedBy { get; set; } = "";
        public string StartedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string? AutoPolicy { get; set; }
        public int AutoFailures { get; set; }
        public string? NextAutoAt { get; set; }
        public string? TpmReadiness { get; set; }
        public double? EncryptPercent { get; set; }
        public string? EncryptingSince { get; set; }
    }
}

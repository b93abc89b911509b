using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>All SQL on the PIN columns of <c>Mod_bitlocker_Policies</c> and on <c>Mod_bitlocker_AgentPins</c>.</summary>
public sealed class BitlockerPinStore : IBitlockerPinStore
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private readonly IModuleDb _db;

    public BitlockerPinStore(IModuleDb db)
    {
        _db = db;
    }

    public async Task<string?> GetPolicyPinAsync(long policyId, CancellationToken ct = default) =>
        (await _db.QueryAsync<string?>("SELECT EncryptedPin FROM Mod_bitlocker_Policies WHERE Id = @Id", new { Id = policyId }, ct))
        .FirstOrDefault();

    public async Task<bool> SetPolicyPinAsync(long policyId, string? encryptedPin, string user, DateTime at, CancellationToken ct = default) =>
        await _db.ExecuteAsync(
            "UPDATE Mod_bitlocker_Policies SET EncryptedPin = @Pin, PinSetBy = @User, PinSetAt = @At WHERE Id = @Id",
            new { Id = policyId, Pin = encryptedPin, User = encryptedPin is null ? null : user, At = encryptedPin is null ? null : Stamp(at) }, ct) > 0;

    public async Task<BitlockerAgentPin?> GetAgentPinAsync(Guid agentId, CancellationToken ct = default) =>
        (await _db.QueryAsync<Row>("""
            SELECT AgentId, OverridePin, OverrideSetBy, OverrideSetAt, DeliveredPin, DeliveredAt
            FROM Mod_bitlocker_AgentPins WHERE AgentId = @AgentId
            """, new { AgentId = agentId.ToString() }, ct))
        .Select(r => new BitlockerAgentPin(Guid.Parse(r.AgentId), r.OverridePin, r.OverrideSetBy, Parse(r.OverrideSetAt),
            r.DeliveredPin, Parse(r.DeliveredAt)))
        .FirstOrDefault();

    public Task SetAgentPinAsync(Guid agentId, string? encryptedPin, string user, DateTime at, CancellationToken ct = default) =>
        _db.ExecuteAsync("""
            INSERT INTO Mod_bitlocker_AgentPins (AgentId, OverridePin, OverrideSetBy, OverrideSetAt) VALUES (@AgentId, @Pin, @User, @At)
            ON CONFLICT (AgentId) DO UPDATE SET OverridePin = excluded.OverridePin, OverrideSetBy = excluded.OverrideSetBy,
                OverrideSetAt = excluded.OverrideSetAt
            """, new { AgentId = agentId.ToString(), Pin = encryptedPin, User = encryptedPin is null ? null : user, At = encryptedPin is null ? null : Stamp(at) }, ct);

    public Task MarkDeliveredAsync(Guid agentId, string encryptedPin, DateTime at, CancellationToken ct = default) =>
        _db.ExecuteAsync("""
            INSERT INTO Mod_bitlocker_AgentPins (AgentId, DeliveredPin, DeliveredAt) VALUES (@AgentId, @Pin, @At)
            ON CONFLICT (AgentId) DO UPDATE SET DeliveredPin = excluded.DeliveredPin, DeliveredAt = excluded.DeliveredAt
            """, new { AgentId = agentId.ToString(), Pin = encryptedPin, At = Stamp(at) }, ct);

    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static DateTime? Parse(string? stamp) =>
        stamp is null ? null : DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    private sealed class Row
    {
        public string AgentId { get; set; } = "";
        public string? OverridePin { get; set; }
        public string? OverrideSetBy { get; set; }
        public string? OverrideSetAt { get; set; }
        public string? DeliveredPin { get; set; }
        public string? DeliveredAt { get; set; }
    }
}

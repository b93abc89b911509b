using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Power;

/// <summary>Reads and writes <c>Mod_power_ReportedState</c> and <c>Mod_power_ReportedValues</c>.</summary>
/// <remarks>
/// Timestamps are stored as <c>yyyy/MM/dd HH:mm:ss</c> text in the invariant culture, ids as Guid text
/// and an outcome as its <see cref="PowerReportedOutcome"/> name.
/// </remarks>
public sealed class PowerReportedStateStore : IPowerReportedStateStore
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private const string SelectState =
        "SELECT AgentId, ActiveScheme, ActiveSchemeName, HasBattery, ReportedAt, Error FROM Mod_power_ReportedState";

    private const string SelectValues =
        "SELECT AgentId, SettingKey, ActualAc, ActualDc, Outcome, ReportedAt FROM Mod_power_ReportedValues";

    private readonly IModuleDb _db;

    public PowerReportedStateStore(IModuleDb db) => _db = db;

    public async Task<PowerReportedState?> GetAsync(Guid agentId, CancellationToken ct)
        => (await GetManyAsync([agentId], ct)).GetValueOrDefault(agentId);

    /// <summary>
    /// The empty list is answered without a query, since <c>IN ()</c> is a SQL error.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, PowerReportedState>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        if (agentIds.Count == 0)
        {
            return new Dictionary<Guid, PowerReportedState>();
        }

        var ids = new { AgentIds = agentIds.Select(id => id.ToString()).Distinct().ToArray() };
        var states = await _db.QueryAsync<StateRow>(SelectState + " WHERE AgentId IN @AgentIds", ids, ct);
        if (states.Count == 0)
        {
            return new Dictionary<Guid, PowerReportedState>();
        }

        var values = (await _db.QueryAsync<ValueRow>(SelectValues + " WHERE AgentId IN @AgentIds ORDER BY SettingKey", ids, ct))
            .ToLookup(v => v.AgentId, StringComparer.OrdinalIgnoreCase);

        return states.ToDictionary(
            s => Guid.Parse(s.AgentId),
            s => new PowerReportedState(
                Guid.Parse(s.AgentId),
                s.ActiveScheme is null ? null : Guid.Parse(s.ActiveScheme),
                s.ActiveSchemeName,
                s.HasBattery != 0,
                Parse(s.ReportedAt),
                s.Error,
                values[s.AgentId].Select(v => new PowerReportedValue(
                    v.SettingKey, Narrow(v.ActualAc), Narrow(v.ActualDc),
                    Enum.Parse<PowerReportedOutcome>(v.Outcome), Parse(v.ReportedAt))).ToList()));
    }

    /// <summary>
    /// One transaction: the state row is upserted and the value rows replaced. A setting the report
    /// carries twice is stored once, its last entry winning, since the key is (agent, setting).
    /// </summary>
    public Task SaveAsync(PowerReportedState state, CancellationToken ct)
    {
        var agentId = state.AgentId.ToString();
        var commands = new List<ModuleDbCommand>
        {
            new("""
                INSERT INTO Mod_power_ReportedState (AgentId, ActiveScheme, ActiveSchemeName, HasBattery, ReportedAt, Error)
                VALUES (@AgentId, @ActiveScheme, @ActiveSchemeName, @HasBattery, @ReportedAt, @Error)
                ON CONFLICT (AgentId) DO UPDATE SET ActiveScheme = excluded.ActiveScheme,
                    ActiveSchemeName = excluded.ActiveSchemeName, HasBattery = excluded.HasBattery,
                    ReportedAt = excluded.ReportedAt, Error = excluded.Error
                """,
                new
                {
                    AgentId = agentId,
                    ActiveScheme = state.ActiveScheme?.ToString(),
                    state.ActiveSchemeName,
                    HasBattery = state.HasBattery ? 1 : 0,
                    ReportedAt = Stamp(state.ReportedAt),
                    state.Error
                }),
            new("DELETE FROM Mod_power_ReportedValues WHERE AgentId = @AgentId", new { AgentId = agentId }),
        };

        commands.AddRange((state.Settings ?? [])
            .GroupBy(v => v.SettingKey, StringComparer.Ordinal)
            .Select(g => g.Last())
            .Select(v => new ModuleDbCommand(
                """
                INSERT INTO Mod_power_ReportedValues (AgentId, SettingKey, ActualAc, ActualDc, Outcome, ReportedAt)
                VALUES (@AgentId, @SettingKey, @ActualAc, @ActualDc, @Outcome, @ReportedAt)
                """,
                new
                {
                    AgentId = agentId,
                    v.SettingKey,
                    v.ActualAc,
                    v.ActualDc,
                    Outcome = v.Outcome.ToString(),
                    ReportedAt = Stamp(v.ReportedAt)
                })));

        return _db.ExecuteInTransactionAsync(commands, ct);
    }

    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static DateTime Parse(string stamp) => DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>SQLite hands back <c>integer</c> columns as <c>long</c>; the record stores <c>int</c>.</summary>
    private static int? Narrow(long? value) => value is null ? null : (int)value.Value;

    private sealed class StateRow
    {
        public string AgentId { get; set; } = "";
        public string? ActiveScheme { get; set; }
        public string? ActiveSchemeName { get; set; }
        public long HasBattery { get; set; }
        public string ReportedAt { get; set; } = "";
        public string? Error { get; set; }
    }

    private sealed class ValueRow
    {
        public string AgentId { get; set; } = "";
        public string SettingKey { get; set; } = "";
        public long? ActualAc { get; set; }
        public long? ActualDc { get; set; }
        public string Outcome { get; set; } = "";
        public string ReportedAt { get; set; } = "";
    }
}

/*
 * Tracks one row per agent and setting in Mod_bios_Remediations. StartAsync replaces an agent's
 * rows with new 'Sent' rows. RecordResultAsync overwrites their outcome from the agent's apply
 * result. VerifyAsync moves PendingReboot rows to Verified when a later report carries the desired
 * value. Timestamps are stored as invariant-culture text and parsed back by GetAsync, and each
 * writing call sends its commands in one transaction.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Threading; using System.Threading.Tasks; using Obmelor.Module.Abstractions;
namespace Obmelor.Module.Bios;
/// <summary>Apply bookkeeping backing Mod_bios_Remediations: the dashboard follows a write through its lifecycle (Sent, then Applied, PendingReboot, Skipped or Failed, and Verified once a later report shows the desired value). RecordResultAsync sanitises host text on the way in.</summary>
public sealed class BiosRemediationStore : IBiosRemediationStore
{
    /// <summary>
    /// Stamp parses with this same format, so changing it leaves existing rows unreadable: their
    /// ReportedAt turns null and RequestedAt falls back to DateTime's default.
    /// </summary>
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";
    private readonly IModuleDb _db;

    public BiosRemediationStore(IModuleDb db) => _db = db;

    public Task StartAsync(Guid agentId, string? baselineName, IReadOnlyList<BiosApplySetting> settings,
        string? requestedBy, DateTime at, CancellationToken ct)
    {
        var agent = agentId.ToString();
        // The DELETE goes first in the transaction, so any new request discards all earlier rows
        // for the agent, Verified or Failed included; with an empty settings list the agent's rows
        // are only deleted.
        var commands = new List<ModuleDbCommand>
        {
            new("DELETE FROM Mod_bios_Remediations WHERE AgentId = @AgentId", new { AgentId = agent })
        };
        commands.AddRange(settings.Select(s => new ModuleDbCommand(
            "INSERT INTO Mod_bios_Remediations (AgentId, SettingName, DesiredValue, Outcome, BaselineName, RequestedBy, RequestedAt)\r\n"
            + "VALUES (@AgentId, @SettingName, @DesiredValue, 'Sent', @BaselineName, @RequestedBy, @RequestedAt)",
            new { AgentId = agent, SettingName = s.Name, DesiredValue = s.Value, BaselineName = baselineName, RequestedBy = requestedBy ?? "unknown",
                  RequestedAt = at.ToString(DateFormat, CultureInfo.InvariantCulture) })));
        return _db.ExecuteInTransactionAsync(commands, ct);
    }

    public Task RecordResultAsync(Guid agentId, BiosApplyResult result, DateTime at, CancellationToken ct)
    {
        var agent = agentId.ToString();
        var stamp = at.ToString(DateFormat, CultureInfo.InvariantCulture);
        // A null Settings list gives no per-setting updates; each update matches by agent and
        // setting name, so a result for a name that was never started changes no row.
        var commands = (result.Settings ?? Array.Empty<BiosSettingApplyResult>()).Select(r => new ModuleDbCommand(
            "UPDATE Mod_bios_Remediations SET Outcome = @Outcome, ReturnCode = @ReturnCode, Message = @Message, ReportedAt = @ReportedAt\r\n"
            + "WHERE AgentId = @AgentId AND SettingName = @SettingName",
            new { AgentId = agent, SettingName = r.Name, Outcome = Map(r.Outcome).ToString(),
                  ReturnCode = Clip(r.ReturnCode), Message = Clip(r.Message), ReportedAt = stamp })).ToList();
        // Added after the per-setting updates, this marks Failed only the rows still 'Sent',
        // meaning the settings the agent did not report on.
        if (result.Error != null)
        {
            commands.Add(new ModuleDbCommand(
                "UPDATE Mod_bios_Remediations SET Outcome = 'Failed', Message = @Message, ReportedAt = @ReportedAt\r\n"
                + "WHERE AgentId = @AgentId AND Outcome = 'Sent'", new { AgentId = agent, Message = Clip(result.Error), ReportedAt = stamp }));
        }
        // With no settings and no error there is nothing to write, so no transaction is opened.
        return commands.Count == 0 ? Task.CompletedTask : _db.ExecuteInTransactionAsync(commands, ct);
    }

    public async Task VerifyAsync(Guid agentId, IReadOnlyList<BiosSettingReport> settings, CancellationToken ct)
    {
        if (settings is not { Count: > 0 }) return;
        // Names match case-sensitively here, and for a name reported twice the first entry wins.
        var now = settings.GroupBy(s => s.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Only PendingReboot rows qualify, and a redacted value never counts as a match, so such
        // rows stay PendingReboot; for example, a desired "Enabled" and a reported, unredacted
        // value that SameValue accepts turns the row Verified.
        var verified = (await GetAsync(agentId, ct))
            .Where(r => r.Outcome == BiosRemediationOutcome.PendingReboot && now.TryGetValue(r.Name, out var cur)
                && !cur.IsRedacted && BiosEvaluator.SameValue(cur.Value, r.Desired))
            .Select(r => new ModuleDbCommand(
                "UPDATE Mod_bios_Remediations SET Outcome = 'Verified' WHERE AgentId = @AgentId AND SettingName = @SettingName",
                new { AgentId = agentId.ToString(), SettingName = r.Name })).ToList();
        if (verified.Count > 0) await _db.ExecuteInTransactionAsync(verified, ct);
    }

    public async Task<IReadOnlyList<BiosRemediationItem>> GetAsync(Guid agentId, CancellationToken ct)
    {
        var rows = await _db.QueryAsync<Row>(
            "SELECT SettingName, DesiredValue, Outcome, ReturnCode, Message, BaselineName, RequestedBy, RequestedAt, ReportedAt\r\n"
            + "FROM Mod_bios_Remediations WHERE AgentId = @AgentId", new { AgentId = agentId.ToString() }, ct);
        return rows.Select(r => new BiosRemediationItem(r.SettingName, r.DesiredValue,
            Enum.TryParse<BiosRemediationOutcome>(r.Outcome, out var o) ? o : BiosRemediationOutcome.Failed,
            r.ReturnCode, r.Message, r.BaselineName, r.RequestedBy, Stamp(r.RequestedAt) ?? default, Stamp(r.ReportedAt)))
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Only SettingName is selected; the answer is whether any PendingReboot row exists.
    /// </summary>
    public async Task<bool> HasPendingRebootAsync(Guid agentId, CancellationToken ct)
        => (await _db.QueryAsync<Row>("SELECT SettingName FROM Mod_bios_Remediations WHERE AgentId = @AgentId AND Outcome = 'PendingReboot'",
            new { AgentId = agentId.ToString() }, ct)).Count > 0;

    /// <summary>
    /// Any apply outcome not listed, including undefined enum values, is stored as Failed.
    /// </summary>
    private static BiosRemediationOutcome Map(BiosApplyOutcome outcome) => outcome switch
    {
        BiosApplyOutcome.Applied => BiosRemediationOutcome.Applied,
        BiosApplyOutcome.PendingReboot => BiosRemediationOutcome.PendingReboot,
        BiosApplyOutcome.Skipped => BiosRemediationOutcome.Skipped,
        _ => BiosRemediationOutcome.Failed
    };

    /// <summary>
    /// Null stays null so the column is written as NULL rather than as sanitised empty text.
    /// </summary>
    private static string? Clip(string? text) => text == null ? null : BiosReportHandler.Sanitize(text);

    private static DateTime? Stamp(string? text)
        => DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null;

    /// <summary>
    /// Mirrors the selected columns; HasPendingRebootAsync fills only SettingName.
    /// </summary>
    private sealed class Row
    {
        public string SettingName { get; set; } = "";
        public string DesiredValue { get; set; } = "";
        public string Outcome { get; set; } = "";
        public string? ReturnCode { get; set; }
        public string? Message { get; set; }
        public string? BaselineName { get; set; }
        public string RequestedBy { get; set; } = "";
        public string? RequestedAt { get; set; }
        public string? ReportedAt { get; set; }
    }
}

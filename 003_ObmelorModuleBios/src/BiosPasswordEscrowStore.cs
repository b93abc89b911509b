using System.Globalization;

using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios
{
    /// <summary>The console's record of each agent's BIOS-password escrow. The stored value is the vault pointer to the password - no secret
    /// is held in the database. A row is created the first time a password change is issued to an agent.</summary>
    /// <param name="AgentId">The agent the escrow entry belongs to.</param>
    /// <param name="CredentialId">The vault pointer the password lives behind - null when the agent has no password escrowed.</param>
    /// <param name="ConfirmedAt">When the agent confirmed it holds the escrowed password - null until then. A confirmed row with a null
    /// CredentialId means the agent confirmed there is no password.</param>
    /// <param name="PendingMode">The mode the pending change is being applied in - null when no change is pending.</param>
    /// <param name="RequestedBy">The user id that issued the change.</param>
    public sealed record BiosPasswordEscrow(Guid AgentId, Guid? CredentialId, string? CredentialName, DateTime? ConfirmedAt, BiosEscrowState State,
        BiosPasswordMode? PendingMode, Guid? PendingCredentialId, string? PendingCredentialName, string? CorrelationId,
        string? Outcome, string? ReturnCode, string? Message, string RequestedBy, DateTime RequestedAt, DateTime? ReportedAt)
    {
        /// <summary>Whether the agent has confirmed that it holds no password.</summary>
        public bool ConfirmedNone => ConfirmedAt.HasValue && !CredentialId.HasValue;
    }

    /// <summary>The console's BIOS-password escrow-state store, over the module's own database.</summary>
    public sealed class BiosPasswordEscrowStore(IModuleDb db) : IBiosPasswordEscrowStore
    {
        /// <summary>
        /// Dates are stored as invariant-culture text in this format and parsed back with the same
        /// one; for example a change issued at 14:05:09 on 3 March 2025 is stored as "2025/03/03
        /// 14:05:09". Seconds are the finest unit, so sub-second parts are dropped. Changing the
        /// format would make existing rows fail to parse.
        /// </summary>
        const string DateFormat = "yyyy/MM/dd HH:mm:ss";

        public async Task<BiosPasswordEscrow?> GetAsync(Guid agentId, CancellationToken ct) => (await db.QueryAsync<Row>(
            "SELECT AgentId, CredentialId, CredentialName, ConfirmedAt, State, PendingMode, PendingCredentialId, PendingCredentialName,\r\n" +
            "       CorrelationId, Outcome, ReturnCode, Message, RequestedBy, RequestedAt, ReportedAt\r\n" +
            "FROM Mod_bios_PasswordEscrow WHERE AgentId = @AgentId", new { AgentId = agentId.ToString() }, ct)).Select(Map).FirstOrDefault();

        public Task BeginAsync(Guid agentId, BiosPasswordMode mode, Guid? credentialId, string? credentialName, string correlationId,
            string? requestedBy, DateTime at, CancellationToken ct)
        {
            // GUIDs and enums are stored as their text forms, matching what Map parses back.
            var args = new
            {
                AgentId = agentId.ToString(),
                Mode = mode.ToString(),
                CredentialId = credentialId?.ToString(),
                CredentialName = credentialName,
                CorrelationId = correlationId,
                RequestedBy = requestedBy ?? "unknown",
                RequestedAt = at.ToString(DateFormat, CultureInfo.InvariantCulture)
            };

            // The insert only creates a bare row when none exists, and the update then fills it,
            // so a first change and a repeat change take the same path. Both run in one
            // transaction so a reader never sees the bare row without its pending fields. The
            // update clears the previous outcome, return code, message and report time so a stale
            // result never shows against the new change.
            return db.ExecuteInTransactionAsync(
            [
                new("INSERT INTO Mod_bios_PasswordEscrow (AgentId, State, RequestedBy, RequestedAt)\r\n" +
                    "SELECT @AgentId, 'Pending', @RequestedBy, @RequestedAt\r\n" +
                    "WHERE NOT EXISTS (SELECT 1 FROM Mod_bios_PasswordEscrow WHERE AgentId = @AgentId)",
                    args),
                new("UPDATE Mod_bios_PasswordEscrow SET State = 'Pending', PendingMode = @Mode, PendingCredentialId = @CredentialId,\r\n" +
                    "    PendingCredentialName = @CredentialName, CorrelationId = @CorrelationId, Outcome = NULL, ReturnCode = NULL, Message = NULL,\r\n" +
                    "    RequestedBy = @RequestedBy, RequestedAt = @RequestedAt, ReportedAt = NULL\r\n" +
                    "WHERE AgentId = @AgentId",
                    args)
            ], ct);
        }

        public async Task<BiosPasswordEscrow?> CompleteAsync(Guid agentId, string correlationId, BiosPasswordResult result, DateTime at, CancellationToken ct)
        {
            var escrow = await GetAsync(agentId, ct);
            // A report is applied only while the entry is pending and its correlation id matches
            // exactly, so a late or repeated report for an earlier change returns null and leaves
            // the row untouched.
            if (escrow is null || escrow.State != BiosEscrowState.Pending ||
                !string.Equals(escrow.CorrelationId, correlationId, StringComparison.Ordinal))
                return null;

            // Only a confirmed change makes the pending pointer the live one - a confirmed Remove clears the live credential.
            var confirmChange = result.Outcome == BiosPasswordOutcome.Succeeded;
            // Any outcome other than Succeeded or Unverified, including values added later, is
            // recorded as Failed.
            var state = result.Outcome switch { BiosPasswordOutcome.Succeeded => "Confirmed", BiosPasswordOutcome.Unverified => "Unverified", _ => "Failed" };

            // Agent-supplied text passes through the report handler's sanitizer before it is
            // stored; null stays null.
            string? Clip(string? text) => text is null ? null : BiosReportHandler.Sanitize(text);
            var args = new
            {
                AgentId = agentId.ToString(),
                CorrelationId = correlationId,
                Outcome = result.Outcome.ToString(),
                ReturnCode = Clip(result.ReturnCode),
                Message = Clip(result.Message),
                ReportedAt = at.ToString(DateFormat, CultureInfo.InvariantCulture),
                CredentialId = escrow.PendingMode == BiosPasswordMode.Remove ? null : escrow.PendingCredentialId?.ToString(),
                CredentialName = escrow.PendingMode == BiosPasswordMode.Remove ? null : escrow.PendingCredentialName,
                State = state
            };

            // The update repeats the correlation-id match, so if a newer change was begun between
            // the read and this write, the write touches no row and the newer pending change
            // survives.
            await db.ExecuteAsync(
                confirmChange
                    ? "UPDATE Mod_bios_PasswordEscrow SET CredentialId = @CredentialId, CredentialName = @CredentialName, ConfirmedAt = @ReportedAt,\r\n" +
                      "    State = @State, Outcome = @Outcome, ReturnCode = @ReturnCode, Message = @Message, ReportedAt = @ReportedAt\r\n" +
                      "WHERE AgentId = @AgentId AND CorrelationId = @CorrelationId"
                    : "UPDATE Mod_bios_PasswordEscrow SET State = @State, Outcome = @Outcome, ReturnCode = @ReturnCode, Message = @Message,\r\n" +
                      "    ReportedAt = @ReportedAt\r\n" +
                      "WHERE AgentId = @AgentId AND CorrelationId = @CorrelationId", args, ct);

            // The row is read again after the write rather than built from the arguments, so the
            // result reflects what the database now holds.
            return await GetAsync(agentId, ct);
        }

        /// <summary>
        /// Text that is null or not in the stored format yields null rather than throwing.
        /// </summary>
        static DateTime? Stamp(string? text) =>
            DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;

        /// <summary>
        /// A missing or malformed pointer reads as null, which callers see the same as no
        /// credential.
        /// </summary>
        static Guid? Id(string? text) => Guid.TryParse(text, out var id) ? id : null;

        /// <summary>
        /// An unrecognised state reads as Unknown and an unrecognised mode as null, so the mapping
        /// never throws on those columns; a missing request time falls back to DateTime.MinValue.
        /// The agent id is parsed strictly and throws if the column is not a GUID.
        /// </summary>
        static BiosPasswordEscrow Map(Row r) => new(
            Guid.Parse(r.AgentId), Id(r.CredentialId), r.CredentialName, Stamp(r.ConfirmedAt),
            Enum.TryParse<BiosEscrowState>(r.State, out var state) ? state : BiosEscrowState.Unknown,
            Enum.TryParse<BiosPasswordMode>(r.PendingMode, out var mode) ? mode : null, Id(r.PendingCredentialId), r.PendingCredentialName,
            r.CorrelationId, r.Outcome, r.ReturnCode, r.Message, r.RequestedBy, Stamp(r.RequestedAt) ?? DateTime.MinValue, Stamp(r.ReportedAt));

        /// <summary>One escrow row as it sits in the database.</summary>
        sealed class Row
        {
            public string AgentId { get; set; } = "";
            public string? CredentialId { get; set; }
            public string? CredentialName { get; set; }
            public string? ConfirmedAt { get; set; }
            public string State { get; set; } = "";
            public string? PendingMode { get; set; }
            public string? PendingCredentialId { get; set; }
            public string? PendingCredentialName { get; set; }
            public string? CorrelationId { get; set; }
            public string? Outcome { get; set; }
            public string? ReturnCode { get; set; }
            public string? Message { get; set; }
            public string RequestedBy { get; set; } = "";
            public string? RequestedAt { get; set; }
            public string? ReportedAt { get; set; }
        }
    }
}

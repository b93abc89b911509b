using System.Text.Json;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
/// Builds and sends the <c>password</c> order for one agent. The passwords are resolved from
/// Secret credentials at send time, under the caller's <c>credentials.use</c> permission, and
/// placed into exactly one message; the escrow and the audit row name the credential only.
/// </summary>
public sealed class BiosPasswordService : IBiosPasswordService
{
    private readonly IModuleHost _host;
    private readonly IModuleMessageSender _messages;
    private readonly IBiosPasswordEscrowStore _escrow;
    private readonly IAuditProvider _audit;
    private readonly ILogger<BiosPasswordService> _logger;
    private readonly IModuleAgentNotifier? _notifier;

    public BiosPasswordService(IModuleHost host, IModuleMessageSender messages, IBiosPasswordEscrowStore escrow,
        IAuditProvider audit, ILogger<BiosPasswordService> logger, IModuleAgentNotifier? notifier = null)
    {
        _host = host; _messages = messages; _escrow = escrow; _audit = audit; _logger = logger; _notifier = notifier;
    }

    public async Task<IReadOnlyList<BiosPasswordSendResult>> SetManyAsync(IReadOnlyCollection<Guid> agentIds,
        BiosPasswordChange change, string? requestedBy, CancellationToken ct)
    {
        // One after another, each with its own outcome; a refusal for one agent stops no other.
        var results = new List<BiosPasswordSendResult>();
        foreach (var agentId in agentIds.Distinct())
            results.Add(await SetAsync(agentId, change, requestedBy, ct));
        return results;
    }

    public async Task<BiosPasswordSendResult> SetAsync(Guid agentId, BiosPasswordChange change, string? requestedBy,
        CancellationToken ct)
    {
        // Not licensed means the feature does not exist, whatever the caller's permissions.
        if (_host.IsModuleBlocked("bios"))
            return new BiosPasswordSendResult(agentId, null, BiosPasswordSendOutcome.NotLicensed);

        var agent = (await _host.GetAgentsAsync([agentId], ct)).FirstOrDefault();
        if (agent is null)
            return new BiosPasswordSendResult(agentId, null, BiosPasswordSendOutcome.NotFound);
        BiosPasswordSendResult Result(BiosPasswordSendOutcome outcome) => new(agentId, agent.Hostname, outcome);

        if (!ModuleOsSupport.Supports(BiosModule.SupportedOs, ModuleOsSupport.Parse(agent.OperatingSystem)))
            return Result(BiosPasswordSendOutcome.NotSupported);

        // Set needs a new password and Remove must not name one; "no current password" and a
        // named current one contradict each other, and there is nothing to remove when none is set.
        if ((change.Mode == BiosPasswordMode.Set ? change.NewCredentialId is null : change.NewCredentialId is not null)
            || change.CurrentIsNone && (change.CurrentCredentialId is not null || change.Mode == BiosPasswordMode.Remove))
            return Result(BiosPasswordSendOutcome.InvalidRequest);

        var escrow = await _escrow.GetAsync(agentId, ct);
        if (escrow?.State == BiosEscrowState.Pending)
            return Result(BiosPasswordSendOutcome.InProgress);

        // Neither current field set: the password escrowed for this agent, if any, is the current one.
        var currentId = change.CurrentIsNone ? null : change.CurrentCredentialId ?? escrow?.CredentialId;

        var (newOutcome, newName, newPassword) = await ResolveAsync(change.NewCredentialId, requestedBy, ct);
        if (newOutcome is not null)
            return Result(newOutcome.Value);
        var (currentOutcome, _, currentPassword) = await ResolveAsync(currentId, requestedBy, ct);
        if (currentOutcome is not null)
            return Result(currentOutcome.Value);

        var correlationId = Guid.NewGuid().ToString("N");
        var request = new BiosPasswordRequest(change.Mode, newPassword, currentPassword);
        var sent = await _messages.SendToAgentAsync(agentId,
            new ModuleMessage("bios", BiosMessages.Password, correlationId,
                JsonSerializer.Serialize(request, BiosWire.Json)), ct);
        if (!sent)
            return Result(BiosPasswordSendOutcome.NotConnected);

        // Only a change that went out is escrowed as pending, audited and announced.
        await _escrow.BeginAsync(agentId, change.Mode, change.NewCredentialId, newName, correlationId,
            requestedBy, DateTime.Now, ct);
        await BiosRemediationAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            Username = requestedBy, Success = true,
            EventType = BiosAuditEvents.PasswordRequested,
            Severity = AuditSeverity.Warning,
            AgentId = agentId, AgentHostname = agent.Hostname,
            Action = "Password", ResourceType = "Agent", ResourceId = agentId.ToString(),
            CorrelationId = correlationId,
            Description = $"Sent a BIOS password {change.Mode} to '{BiosReportHandler.Sanitize(agent.Hostname)}'"
                          + (newName is null ? "." : $" with the credential '{BiosReportHandler.Sanitize(newName)}'."),
            Metadata = JsonSerializer.Serialize(new
            {
                agentId, mode = change.Mode.ToString(), credentialId = change.NewCredentialId, credential = newName,
                currentFromEscrow = !change.CurrentIsNone && change.CurrentCredentialId is null && currentId is not null,
            }),
        }, ct);
        await BiosRemediationAudit.NotifyAsync(_notifier, _logger, agentId, ct);

        _logger.LogInformation("Agent {Hostname}: BIOS password {Mode} sent by {User}",
            BiosReportHandler.Sanitize(agent.Hostname), change.Mode, BiosReportHandler.Sanitize(requestedBy));
        return Result(BiosPasswordSendOutcome.Sent);
    }

    /// <summary>
    /// A credential's name and plain password; a refusal comes back as the outcome. No id gives
    /// no password. An HP password file cannot travel in a password message.
    /// </summary>
    private async Task<(BiosPasswordSendOutcome? Refused, string? Name, string? Password)> ResolveAsync(
        Guid? credentialId, string? requestedBy, CancellationToken ct)
    {
        if (credentialId is not { } id)
            return (null, null, null);

        var name = (await _host.GetSecretCredentialsAsync(ct)).FirstOrDefault(c => c.Id == id)?.Name;
        string? secret;
        try
        {
            secret = await _host.GetSecretCredentialValueAsync(id, requestedBy, ct);
        }
        catch (UnauthorizedAccessException)
        {
            return (BiosPasswordSendOutcome.CredentialNotAllowed, null, null);
        }
        if (secret is null || name is null)
            return (BiosPasswordSendOutcome.CredentialNotFound, null, null);

        var (plain, file) = BiosPasswordSecret.Split(secret);
        return file is not null
            ? (BiosPasswordSendOutcome.PasswordFileNotAllowed, null, null)
            : (null, name, plain);
    }

    /// <summary>The answer text for each outcome, shared by the API and the MCP tool.</summary>
    public static string Explain(BiosPasswordSendOutcome outcome) => outcome switch
    {
        BiosPasswordSendOutcome.Sent => "The password change was sent; the agent's answer shows on its BIOS password record.",
        BiosPasswordSendOutcome.NotLicensed => "BIOS configuration is not licensed on this server.",
        BiosPasswordSendOutcome.NotFound => "Agent not found.",
        BiosPasswordSendOutcome.NotSupported => "BIOS passwords are managed on Windows agents only.",
        BiosPasswordSendOutcome.InvalidRequest =>
            "Set needs a new password credential and Remove takes none; 'no current password' cannot name one, and there is nothing to remove.",
        BiosPasswordSendOutcome.InProgress => "A password change for this agent is still waiting for its answer.",
        BiosPasswordSendOutcome.CredentialNotFound => "The password credential was not found (or is not an active Secret credential).",
        BiosPasswordSendOutcome.CredentialNotAllowed => "Using a stored credential requires the 'credentials.use' permission.",
        BiosPasswordSendOutcome.PasswordFileNotAllowed => "An HP password file cannot be used to set or remove a password.",
        _ => "The agent is not connected.",
    };
}

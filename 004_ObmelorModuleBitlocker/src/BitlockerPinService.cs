/*
 * Sets, clears and reveals BitLocker start-up PINs, either on a policy or as a per-agent override.
 * Each set checks the digits-only shape and has the host protect the PIN before the store sees it.
 * It then writes an audit record and publishes a targeting-changed event, naming the agent for an
 * override and no agent for a policy. Each reveal goes through one path that checks the reveal
 * permission, unprotects the stored text, and returns the PIN only after a Warning-level audit
 * record is written. Audit and events are optional; without a publisher, nothing here triggers
 * re-evaluation.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Authorization;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>Sets and reveals the start-up PINs; the store only ever sees the host's protected text.</summary>
public sealed class BitlockerPinService : IBitlockerPinService
{
    /// <summary>The BitLocker PIN length limits (4 to 20), digits only.</summary>
    private static readonly Regex Shape = new(@"^[0-9]{4,20}\z", RegexOptions.CultureInvariant);

    private readonly IModuleHost _host;
    private readonly IBitlockerPinStore _pins;
    private readonly IBitlockerPolicyStore _policies;
    private readonly IAuthorizationService _authorization;
    private readonly ILogger<BitlockerPinService> _logger;
    private readonly IAuditProvider? _audit;
    private readonly IEventPublisher? _events;

    public BitlockerPinService(IModuleHost host, IBitlockerPinStore pins, IBitlockerPolicyStore policies,
        IAuthorizationService authorization, ILogger<BitlockerPinService> logger, IAuditProvider? audit = null, IEventPublisher? events = null)
    {
        _host = host;
        _pins = pins;
        _policies = policies;
        _authorization = authorization;
        _logger = logger;
        _audit = audit;
        _events = events;
    }

    /// <summary>
    /// For example "1234" passes, "123" is too short and "12a4" fails on the letter.
    /// </summary>
    public static bool IsValidPin(string pin) => Shape.IsMatch(pin);

    public async Task<BitlockerPinResult> SetPolicyPinAsync(long policyId, string? pin, string user, CancellationToken ct)
    {
        // A null PIN means clear, so only a non-null PIN is shape-checked.
        if (pin is not null && !IsValidPin(pin))
            return new(BitlockerPinOutcome.Invalid);
        var policy = await _policies.GetPolicyAsync(policyId, ct);
        var encrypted = pin is null ? null : await _host.ProtectSecretAsync(pin, ct);
        // A missing policy and an update that changes no row both give NotFound, with no audit and
        // no event.
        if (policy is null || !await _pins.SetPolicyPinAsync(policyId, encrypted, user, DateTime.Now, ct))
            return new(BitlockerPinOutcome.NotFound);
        await AuditAsync(BitlockerAuditEvents.PinChanged, user, null, "BitlockerPolicy", policyId.ToString(),
            $"{(pin is null ? "Cleared" : "Set")} the start-up PIN of the BitLocker policy '{policy.Name}'.", ct);
        // Null names no agent, so enforcement re-evaluates the whole fleet, since a policy PIN can
        // reach any agent the policy applies to.
        await ChangedAsync(null);
        return new(pin is null ? BitlockerPinOutcome.Cleared : BitlockerPinOutcome.Set);
    }

    public async Task<BitlockerPinResult> SetAgentPinAsync(Guid agentId, string? pin, string user, CancellationToken ct)
    {
        if (pin is not null && !IsValidPin(pin))
            return new(BitlockerPinOutcome.Invalid);
        // Unknown agent ids are refused here, before anything is stored, audited or published.
        if ((await _host.GetAgentsAsync([agentId], ct)).Count == 0)
            return new(BitlockerPinOutcome.NotFound);
        // The store upserts the override; with a null PIN, the setter and the time are stored as
        // null too.
        await _pins.SetAgentPinAsync(agentId, pin is null ? null : await _host.ProtectSecretAsync(pin, ct), user, DateTime.Now, ct);
        await AuditAsync(BitlockerAuditEvents.PinChanged, user, agentId, "Agent", agentId.ToString(),
            $"{(pin is null ? "Cleared" : "Set")} the start-up PIN override of agent {agentId}.", ct);
        await ChangedAsync(agentId);
        return new(pin is null ? BitlockerPinOutcome.Cleared : BitlockerPinOutcome.Set);
    }

    public async Task<BitlockerPinResult> RevealPolicyPinAsync(long policyId, ClaimsPrincipal user, CancellationToken ct) =>
        await RevealAsync(user, null, "BitlockerPolicy", policyId.ToString(), $"the BitLocker policy {policyId}",
            () => _pins.GetPolicyPinAsync(policyId, ct), ct);

    /// <summary>
    /// Only the override PIN is revealed; the delivered PIN on the same row is not read here.
    /// </summary>
    public async Task<BitlockerPinResult> RevealAgentPinAsync(Guid agentId, ClaimsPrincipal user, CancellationToken ct) =>
        await RevealAsync(user, agentId, "Agent", agentId.ToString(), $"agent {agentId}",
            async () => (await _pins.GetAgentPinAsync(agentId, ct))?.OverridePin, ct);

    private async Task<BitlockerPinResult> RevealAsync(ClaimsPrincipal user, Guid? agentId, string resourceType, string resourceId,
        string what, Func<Task<string?>> read, CancellationToken ct)
    {
        // Permission is checked against the caller's claims first, so a forbidden caller causes no
        // store read and no audit record.
        if (!(await _authorization.AuthorizeAsync(user, PermissionPolicy.For(BitlockerModule.PinRevealPermission))).Succeeded)
            return new(BitlockerPinOutcome.Forbidden);
        var stored = await read();
        var pin = stored is null ? null : await _host.UnprotectSecretAsync(stored, ct);
        // No stored PIN, or an unprotect that returns null, both end as NotFound.
        if (pin is null)
            return new(BitlockerPinOutcome.NotFound);
        var by = user.Identity?.Name ?? "unknown";
        // The PIN is returned only if the audit write succeeds; a failed write gives AuditFailed
        // and withholds the PIN. The set paths use WriteAsync, which does not gate their result.
        if (!await BitlockerAudit.TryWriteAsync(_audit, _logger, Event(BitlockerAuditEvents.PinRevealed, by, agentId, resourceType, resourceId,
                $"Revealed the start-up PIN of {what}."), ct))
            return new(BitlockerPinOutcome.AuditFailed);
        return new(BitlockerPinOutcome.Revealed, pin);
    }

    /// <summary>
    /// With no publisher registered, nothing is published.
    /// </summary>
    private ValueTask ChangedAsync(Guid? agentId) =>
        _events?.PublishAsync(new BitlockerTargetingChangedEvent(DateTime.Now, agentId)) ?? ValueTask.CompletedTask;

    private Task AuditAsync(string type, string user, Guid? agentId, string resourceType, string resourceId, string description, CancellationToken ct) =>
        BitlockerAudit.WriteAsync(_audit, _logger, Event(type, user, agentId, resourceType, resourceId, description), ct);

    /// <summary>
    /// Reveals are recorded as Warning with action "Reveal"; every other type, clears included, is
    /// recorded as Information with action "Set".
    /// </summary>
    private static AuditEvent Event(string type, string user, Guid? agentId, string resourceType, string resourceId, string description) => new()
    {
        EventType = type,
        Severity = type == BitlockerAuditEvents.PinRevealed ? AuditSeverity.Warning : AuditSeverity.Information,
        Username = user,
        AgentId = agentId,
        ResourceType = resourceType,
        ResourceId = resourceId,
        Action = type == BitlockerAuditEvents.PinRevealed ? "Reveal" : "Set",
        Description = description,
        Success = true
    };
}

namespace Obmelor.Module.Bios;

/// <summary>Tracks where a server-initiated remediation has got to; Protocol §9.8.</summary>
public interface IBiosRemediationStore
{
    /// <summary>Opens an operation for the settings a remediation just sent.</summary>
    Task StartAsync(Guid agentId, string? baselineName, IReadOnlyList<BiosApplySetting> settings,
        string? requestedBy, DateTime at, CancellationToken ct = default);

    /// <summary>
    /// Records the agent's per-setting answers against the open operation.
    /// </summary>
    Task RecordResultAsync(Guid agentId, BiosApplyResult result, DateTime at, CancellationToken ct = default);

    /// <summary>Settles the open operation against a compliance report.</summary>
    Task VerifyAsync(Guid agentId, IReadOnlyList<BiosSettingReport> settings, CancellationToken ct = default);

    /// <summary>
    /// The remediation items recorded for this agent.
    /// </summary>
    Task<IReadOnlyList<BiosRemediationItem>> GetAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>True while an operation left something waiting for a restart — so the page can say the write is not live yet.</summary>
    Task<bool> HasPendingRebootAsync(Guid agentId, CancellationToken ct = default);
}

using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>One agent's standing in the Bios module, or why it has none.</summary>
public sealed record BiosAgentView(Guid AgentId, string Hostname, BiosAgentStatus Status,
    string? Reason, BiosAgentState? State);

public static class BiosAgentViews
{
    public const string WindowsOnlyReason = "BIOS settings are collected on Windows agents only.";

    /// <summary>Null when the host does not know the agent.</summary>
    public static async Task<BiosAgentView?> GetAsync(IModuleHost host, IBiosStore store, Guid agentId,
        CancellationToken ct = default)
    {
        // Only the first agent the host returns for this id is used; none means the agent is
        // unknown.
        var agent = (await host.GetAgentsAsync([agentId], ct)).FirstOrDefault();
        if (agent is null)
        {
            return null;
        }

        // A non-Windows agent is reported unsupported without reading the store, even if state was
        // stored for it earlier.
        if (!ModuleOsSupport.Supports(BiosModule.SupportedOs, ModuleOsSupport.Parse(agent.OperatingSystem)))
        {
            return new BiosAgentView(agentId, agent.Hostname, BiosAgentStatus.NotSupported,
                WindowsOnlyReason, null);
        }

        var state = await store.GetAgentAsync(agentId, ct);
        // Any report status other than Supported or NotSupported, including a status added later,
        // shows as an error.
        return state is null
            ? new BiosAgentView(agentId, agent.Hostname, BiosAgentStatus.NeverReported, null, null)
            : new BiosAgentView(agentId, agent.Hostname,
                state.Status switch
                {
                    BiosReportStatus.Supported => BiosAgentStatus.Supported,
                    BiosReportStatus.NotSupported => BiosAgentStatus.NotSupported,
                    _ => BiosAgentStatus.Error,
                },
                state.Reason, state);
    }
}

public sealed record BiosApplyResult(
    string? Vendor,
    bool BitLockerSuspended,
    string? Error,
    IReadOnlyList<BiosSettingApplyResult> Settings);

/// <summary>
/// One device's bios.remediate outcome as reported back to the server.
/// ReturnCode is stored as string because vendor codes are not always plain
/// numbers.
/// </summary>
public sealed record BiosRemediationItem(
    string Name,
    string? Desired,
    BiosRemediationOutcome Outcome,
    string? ReturnCode,
    string? Message,
    string? BaselineName,
    string? RequestedBy,
    DateTime RequestedAt,
    DateTime? ReportedAt);

/// <summary>Delivery classification of a remediation request.</summary>
public sealed record BiosRemediateResult(BiosRemediateOutcome Outcome, int Settings = 0);

/// <summary>
/// HP setup-password "secret" encoding. A single secret field accepts two
/// forms: a plain string, treated as the password, or the prefixed base64 of
/// an exact HP password .bin file (the prefix lets it round-trip through a
/// normal text field).
/// </summary>
public static class BiosPasswordSecret
{
    public const string HpFilePrefix = "hpqpswd-bin:";
    /// <summary>
    /// 16 * 1024 = 16384 bytes, which encodes to 21848 base64 characters, or 21860 with the prefix.
    /// </summary>
    public const int MaxHpFileBytes = 16 * 1024;

    /// <summary>
    /// Encode raw .bin bytes in the prefixed base64 form.
    /// </summary>
    public static string FromHpFile(byte[] file) => HpFilePrefix + Convert.ToBase64String(file);

    /// <summary>
    /// Split a stored secret into (plain, hpFile): for the prefixed form plain
    /// is null and hpFile is the raw bin base64; otherwise the whole value is
    /// the plain password and hpFile is null.
    /// </summary>
    public static (string? Plain, string? HpFileBase64) Split(string? secret)
    {
        // A null secret means no password, so both parts come back null.
        if (secret is null)
        {
            return (null, null);
        }

        // Ordinal match keeps the prefix check exact and culture-independent. A plain password
        // that happens to begin with the prefix is read as a file. The remainder is returned
        // as-is, without base64 validation.
        return secret.StartsWith(HpFilePrefix, StringComparison.Ordinal)
            ? (null, secret[HpFilePrefix.Length..])
            : (secret, null);
    }
}

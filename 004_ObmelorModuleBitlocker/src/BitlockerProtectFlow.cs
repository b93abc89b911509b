using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>What protect-and-manage and encrypt-and-manage share: the blocker rule, the command and its PIN.</summary>
public static class BitlockerProtectFlow
{
    /// <summary>An operation that has not moved on for this long has failed.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    public static BitlockerVolumeStatusDto? OsVolume(IReadOnlyList<BitlockerVolume> volumes) =>
        volumes.FirstOrDefault(v => v.Status.VolumeType == BitlockerVolumeType.OperatingSystem)?.Status;

    /// <summary>
    /// The first reason the operation cannot start, or null. Protect needs a fully encrypted operating-system volume
    /// with protection Off; encrypt a fully decrypted one that is Ready.
    /// </summary>
    public static BitlockerProtectOutcome? Blocker(string kind, bool windows, IReadOnlyList<BitlockerVolume> volumes,
        BitlockerPolicy? policy, BitlockerProtectOp? op)
    {
        if (!windows)
            return BitlockerProtectOutcome.NotWindows;
        if (volumes.Count == 0)
            return BitlockerProtectOutcome.NoInventory;
        if (OsVolume(volumes) is not { } os)
            return BitlockerProtectOutcome.NotCapable;
        if (kind == BitlockerProtectOp.ProtectKind ? BitlockerProtection.Unprotected(os) is null : os.ConversionStatus != "FullyDecrypted")
            return BitlockerProtectOutcome.NotNeeded;
        if (kind == BitlockerProtectOp.EncryptKind && os.Readiness != BitlockerReadiness.Ready)
            return BitlockerProtectOutcome.NotCapable;
        if (policy is null)
            return BitlockerProtectOutcome.NoPolicy;
        return op?.Running == true ? BitlockerProtectOutcome.InFlight : null;
    }

    /// <summary>The policy the run uses: the one asked for (enabled only), else the agent's effective policy.</summary>
    public static async Task<BitlockerPolicy?> PolicyAsync(long? policyId, BitlockerEffectivePolicy effective, IBitlockerPolicyStore policies, CancellationToken ct) =>
        policyId is { } id
            ? await policies.GetPolicyAsync(id, ct) is { Enabled: true } chosen ? chosen : null
            : effective.Policy;

    /// <summary>The PIN a TPM+PIN policy needs (the agent's override first); null when none is stored.</summary>
    public static async Task<string?> PinAsync(IServiceScopeFactory scopes, IModuleHost host, Guid agentId, BitlockerPolicy policy, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var pins = scope.ServiceProvider.GetRequiredService<IBitlockerPinStore>();
        var stored = (await pins.GetAgentPinAsync(agentId, ct))?.OverridePin ?? await pins.GetPolicyPinAsync(policy.Id, ct);
        return stored is null ? null : await host.UnprotectSecretAsync(stored, ct);
    }

    public static BitlockerProtectCommand Command(string kind, BitlockerPolicy policy, string? pin) =>
        new(kind, policy.OsProtector, policy.EncryptionMethod, policy.EncryptFullVolume, pin);

    public static async Task<bool> IsWindowsAsync(IModuleHost host, Guid agentId, CancellationToken ct) =>
        (await host.GetAgentsAsync([agentId], ct)).FirstOrDefault() is { } agent
        && ModuleOsSupport.Supports(BitlockerModule.SupportedOs, ModuleOsSupport.Parse(agent.OperatingSystem));

    public static async Task<string> HostnameAsync(IModuleHost host, Guid agentId, CancellationToken ct) =>
        BitlockerMessageHandler.Sanitize((await host.GetAgentsAsync([agentId], ct)).FirstOrDefault()?.Hostname ?? agentId.ToString());
}

/*
 * Exposes an MCP tool that takes one agent id, asks the scoped IBitlockerEnforcement service to
 * re-evaluate that agent, and returns the resulting BitlockerApplyOutcome by name. The tool is
 * marked destructive, needs the manage permission, and supplies the agent's hostname from
 * BitlockerMcp.HostnameAsync as its confirmation value.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

public sealed class BitlockerApplyTool : IModuleMcpTool
{
    public string Name => "bitlocker_apply";

    public string Description =>
        "Evaluates an agent's effective BitLocker policy now and sends the desired state to it when "
        + "needed (returns Sent, NoAction, NotCapable, NoInventory, AlreadyInSync, ApplyInFlight, "
        + "Offline, PinRequired or EnforcementDisabled). CHANGES AGENT ENCRYPTION. A TPM+PIN policy "
        + "uses the PIN stored in Obmelor (the policy PIN or the agent's device override); with none "
        + "stored it returns PinRequired - a PIN is set over REST or the UI, never through MCP. "
        + "'confirm' must be the agent's hostname exactly as Obmelor shows it (not its id).";

    public string RequiredPermission => BitlockerModule.ManagePermission;
    public bool IsDestructive => true;

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => BitlockerMcp.HostnameAsync(context, ct);

    public JsonElement InputSchema { get; } = BitlockerMcp.Schema(
        """{"type":"object","properties":{"agentId":{"type":"string","description":"The agent id (GUID)."}},"required":["agentId"]}""");

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // The id comes from BitlockerMcp.KnownAgentAsync rather than a plain parse, so the
        // enforcement call only runs once that awaited check has returned.
        Guid agentId = await BitlockerMcp.KnownAgentAsync(context, ct);
        var eval = context.Services.GetRequiredService<IBitlockerEnforcement>();
        BitlockerApplyOutcome outcome = await eval.ReevaluateAsync(agentId, ct);
        // The enum is turned into its name, so the caller sees text such as Sent or PinRequired
        // rather than a number.
        return new { Outcome = outcome.ToString() };
    }
}

/*
 * Four read-only MCP tools expose the restart module's policies, one agent's resolved policy and
 * acknowledgement, one agent's reported state with recent events, and the fleet's pending-restart
 * view. Each requires restart.view and asks for no confirmation. The two single-agent tools first
 * pass agentId through RestartMcp.AgentAsync, so a malformed or unknown id fails before any
 * restart store is read. The fleet tool validates its optional state, loads the whole fleet view,
 * and leaves filtering and paging to RestartFleetSlice.Of.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Restart;

public sealed class RestartPoliciesTool : IModuleMcpTool
{
    public JsonElement InputSchema { get; } = RestartMcp.Schema("{\"type\":\"object\",\"properties\":{}}");
    public string Name => "restart_policies";
    public string Description =>
        "Returns Obmelor's restart policies: the master switch (enforcementEnabled - OFF means agents only report and nothing is restarted) and the lease length, every policy (maintenance windows in the AGENT's local time, deadline hours, countdown steps, snoozes, skip rules, server mode, the pre-boot PIN/FileVault opt-in) and its assignments ordered by priority. LOWER priority wins and the FIRST matching assignment decides. Read only.";
    public string RequiredPermission => "restart.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var policies = context.Services.GetRequiredService<IRestartPolicyStore>();
        var settings = await context.Services.GetRequiredService<IRestartSettingsStore>().GetAsync(ct);
        var records = await policies.GetPoliciesAsync(ct);
        // Ascending order puts the lowest priority, the one that wins, first. OrderBy is stable,
        // so assignments with equal priority keep the order the store returned.
        var assignments = (await policies.GetAssignmentsAsync(ct))
            .OrderBy(a => a.Priority)
            .ToList();
        return new { settings, policies = records, assignments };
    }
}

public sealed class RestartEffectivePolicyTool : IModuleMcpTool
{
    public JsonElement InputSchema { get; } = RestartMcp.Schema(RestartMcp.AgentOnlySchema);
    public string Name => "restart_effective_policy";
    public string Description =>
        "Returns the restart policy this Obmelor server resolves for one agent (policy + the assignment that matched; both null = unmanaged) and what the agent acknowledged: held = this server's policy is in force at that revision; heldBy = the server whose policy the agent enforces instead (an agent connected to several servers keeps the FIRST policy it received). Read only.";
    public string RequiredPermission => "restart.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = await RestartMcp.AgentAsync(context, ct);
        // The resolver is called with a one-element batch and indexed by the same id, which relies
        // on it returning an entry for every requested id.
        var effective = (await context.Services.GetRequiredService<IRestartPolicyResolver>()
            .ResolveManyAsync([agentId], ct))[agentId];
        var state = await context.Services.GetRequiredService<IRestartAgentStateStore>()
            .GetAsync(agentId, ct);
        // A missing state row turns "acknowledged" into false, while held, heldBy, appliedRevision
        // and leaseUntil stay null. This lets a client tell "never reported" apart from a report
        // that says the policy is not held.
        return new
        {
            policy = effective.Policy,
            assignment = effective.Assignment,
            // What the agent says it holds - null = never reported.
            acknowledged = state?.AckReceived ?? false,
            held = state?.Held,
            heldBy = state?.HeldBy,
            appliedRevision = state?.AppliedRevision,
            leaseUntil = state?.LeaseUntil,
        };
    }
}

public sealed class RestartAgentStateTool : IModuleMcpTool
{
    public JsonElement InputSchema { get; } = RestartMcp.Schema(RestartMcp.AgentOnlySchema);
    public string Name => "restart_agent_state";
    public string Description =>
        "Returns one agent's last reported restart state (null = never reported): state (NotPending, Pending, Scheduled, Countdown, Snoozed, Overdue, Restarting, PendingAfterRestart = still pending after the one automatic restart, ExternallyScheduled, WaitingForSignedInUser = a pre-boot PIN/FileVault machine nobody is signed in to, NotManaged, RestartFailed = the restart was issued and the machine never rebooted, WaitingForUnlock = every signed-in session is locked so the countdown is held), pending reasons, pending since, restart at, snoozes used, last boot and the pre-boot protector, in the AGENT's own clock and offset; plus the newest episode events (at most 20). Read only.";
    public string RequiredPermission => "restart.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = await RestartMcp.AgentAsync(context, ct);
        var states = context.Services.GetRequiredService<IRestartAgentStateStore>();
        var state = await states.GetAsync(agentId, ct);
        // The 20 here is the same cap on newest episode events that the description promises.
        var events = await states.GetEventsAsync(agentId, 20, ct);
        return new { state, events };
    }
}

public sealed class RestartPendingFleetTool : IModuleMcpTool
{
    /// <summary>
    /// The state enum is built from RestartState's names, so the schema always matches the enum.
    /// MaxTake bounds take in both the schema and the paging code.
    /// </summary>
    public JsonElement InputSchema { get; } = RestartMcp.Schema(
        "{\"type\":\"object\",\"properties\":{"
        + "\"state\":{\"type\":\"string\",\"enum\":["
        + string.Join(",", Enum.GetNames<RestartState>().Select(n => $"\"{n}\""))
        + "],\"description\":\"Only agents in this state.\"},"
        + $"\"skip\":{{\"type\":\"integer\",\"minimum\":0}},"
        + $"\"take\":{{\"type\":\"integer\",\"minimum\":1,\"maximum\":{MaxTake}}}"
        + "}}");
    public string Name => "restart_pending_fleet";
    public string Description =>
        "Returns the fleet's pending-restart view: counts per restart state (every state, 0 included - each equals the agents matching the filter field Module.restart.State), agents restarted by policy in the last 24 h, and the agents waiting for a restart (host, OS, online, state, pending since, reasons, the policy in force, restart at, snoozes used, last boot), oldest pending first. Optional state narrows "
        + $"the agents to one state; skip/take page them (take 1..{MaxTake}, default 100). Read only.";
    public string RequiredPermission => "restart.view";
    public bool IsDestructive => false;
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    public const int MaxTake = 500;

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        RestartState? state = null;
        var raw = context.GetString("state");
        // A missing or empty state means no filter. Parsing ignores case, so "pending" selects
        // Pending. Any other unknown text is rejected so the client can correct it.
        if (!string.IsNullOrEmpty(raw))
        {
            if (!Enum.TryParse<RestartState>(raw, ignoreCase: true, out var parsed))
            {
                throw new ModuleMcpToolException(
                    $"Unknown state '{raw}'.");
            }
            state = parsed;
        }
        var fleet = await context.Services.GetRequiredService<IRestartFleetService>().GetAsync(ct);
        // When skip or take are absent they default to 0 and 100. Out-of-range values from a
        // client that ignores the schema are clamped inside Of rather than rejected here.
        return RestartFleetSlice.Of(
            fleet, state, context.GetInt32("skip") ?? 0, context.GetInt32("take") ?? 100, MaxTake);
    }
}

/// <summary>The fleet view narrowed to one state and paged.</summary>
public sealed record RestartFleetSlice(
    IReadOnlyDictionary<string, int> Counts,
    int Restarted24h,
    int Total,
    IReadOnlyList<RestartFleetRow> Agents)
{
    public static RestartFleetSlice Of(
        RestartFleetView fleet, RestartState? state, int skip, int take, int maxTake)
    {
        // Counts and Restarted24h always describe the whole fleet; only Agents and Total follow
        // the state filter. Total is counted after filtering but before paging, so with 250
        // Pending agents, skip 200 and take 100 give Total 250 and 50 rows. A negative skip acts
        // as 0, take 0 becomes 1, and take 1000 becomes maxTake.
        var rows = state is { } s ? fleet.Rows.Where(r => r.State == s).ToList() : fleet.Rows;
        return new RestartFleetSlice(
            fleet.Counts,
            fleet.Restarted24h,
            rows.Count,
            rows.Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, maxTake)).ToList());
    }
}

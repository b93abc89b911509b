using System.Globalization;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Restart;

/// <summary>
/// Engine filter conditions for the stored restart state
/// (Module.restart.&lt;Field&gt;). Values are rendered as strings - the engine compares
/// strings - so time-based fields are WHOLE uptime days and pending hours rounded DOWN:
/// a decimal would render "90,9266…" and change on every refresh, a value a saved
/// filter can never match again.
/// </summary>
public sealed class RestartFilterFieldProvider : IAgentFilterFieldProvider
{
    private readonly IServiceProvider _services;

    public RestartFilterFieldProvider(IServiceProvider services)
    {
        _services = services;
    }

    public string ModuleId => "restart";

    public IReadOnlyList<ModuleFilterField> Fields { get; } =
    [
        new(
            "State",
            "Restart.Field.State",
            ModuleFilterValueType.ValueList,
            Enum.GetNames<RestartState>()),
        new("PrebootProtector", "Restart.Field.PrebootProtector"),
        new(
            // Whole hours only (see the type docs).
            "PendingHours",
            "Restart.Field.PendingHours",
            ModuleFilterValueType.Numeric),
        new("Reasons", "Restart.Field.Reasons"),
        new(
            // Whole days, same reason.
            "UptimeDays",
            "Restart.Field.UptimeDays",
            ModuleFilterValueType.Numeric),
        new("Policy", "Restart.Field.Policy"),
    ];

    /// <summary>
    /// Returns an empty map for no agents or an unknown field. Agents without stored state get no
    /// entry.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, string?>> GetValuesAsync(
        string field, IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        var values = new Dictionary<Guid, string?>(agentIds.Count);
        // The map is sized before this check, so even the empty result costs one allocation.
        if (agentIds.Count == 0 || Fields.All(f => f.Name != field))
        {
            return values;
        }

        var rows = await _services.GetRequiredService<IRestartAgentStateStore>()
            .GetManyAsync(agentIds, ct);

        // The policy NAME, not just the id: a filter on Policy is only worth writing for
        // people who know which policy that is.
        var policyNames = field == "Policy"
            ? (await _services.GetRequiredService<IRestartPolicyStore>().GetPoliciesAsync(ct))
                .ToDictionary(p => p.Id, p => p.Name)
            : null;
        // Local time is used, but subtracting DateTimeOffset values compares instants, so the
        // offset does not change the hours or days.
        var now = DateTimeOffset.Now;

        foreach (var (agentId, state) in rows)
        {
            // An empty string means "known, nothing set", null means "no data"; a filter can tell
            // the two apart.
            values[agentId] = field switch
            {
                "State" => state.State.ToString(),
                "PrebootProtector" => state.PrebootProtector is PrebootProtector.None
                    ? ""
                    : state.PrebootProtector.ToString(),
                "PendingHours" => state.PendingSince is { } since
                    ? Whole((now - since).TotalHours)
                    : null,
                "Reasons" => string.Join(",", state.Reasons),
                "UptimeDays" => state.LastBootTime is { } boot
                    ? Whole((now - boot).TotalDays)
                    : null,
                "Policy" => state.Held == true && state.PolicyId is { } id
                    // The stale id of a deleted policy matches nothing rather than erroring out.
                    ? policyNames!.GetValueOrDefault(id) ?? ""
                    : "",
                _ => null,
            };
        }
        return values;
    }

    /// <summary>
    /// Whole, floored and invariant: a decimal renders "90,9266…" or "19.5" depending on
    /// the culture, and a saved filter then matches nothing on another machine.
    /// </summary>
    private static string Whole(double value) =>
        ((long)Math.Max(0, Math.Floor(value))).ToString(CultureInfo.InvariantCulture);
}

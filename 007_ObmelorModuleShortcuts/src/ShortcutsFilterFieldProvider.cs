using Obmelor.Module.Abstractions;
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Agent filter conditions on the reported shortcut state (Module.shortcuts.&lt;Field&gt;):
/// the name of the policy the agent applied, and whether any item failed or was skipped.
/// </summary>
public sealed class ShortcutsFilterFieldProvider(IShortcutsAgentStateStore states, IShortcutsPolicyStore policies)
    : IAgentFilterFieldProvider
{
    public string ModuleId => "shortcuts";

    public IReadOnlyList<ModuleFilterField> Fields { get; } =
    [
        new("Policy", "Shortcuts.Field.Policy"),
        new("Failed", "Shortcuts.Field.Failed", ModuleFilterValueType.Boolean),
    ];

    /// <summary>Agents that never reported get no entry; an unknown field gives an empty map.</summary>
    public async Task<IReadOnlyDictionary<Guid, string?>> GetValuesAsync(
        string field, IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        var values = new Dictionary<Guid, string?>();
        if (agentIds.Count == 0 || Fields.All(f => f.Name != field))
        {
            return values;
        }
        var reported = await states.GetManyAsync(agentIds, ct);
        if (field == "Policy")
        {
            var names = (await policies.GetPoliciesAsync(ct)).ToDictionary(p => p.Id, p => p.Name);
            foreach (var (id, state) in reported)
            {
                // "" = reported, no policy in force (or one since deleted).
                values[id] = state.PolicyId is { } pid ? names.GetValueOrDefault(pid) ?? "" : "";
            }
            return values;
        }
        var failed = (await states.GetItemsAsync(agentIds, ct))
            .Where(s => s.State is ShortcutItemState.Failed or ShortcutItemState.Skipped).Select(s => s.AgentId).ToHashSet();
        foreach (var id in reported.Keys)
        {
            values[id] = failed.Contains(id) ? "true" : "false";
        }
        return values;
    }
}

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Joins the effective policy's items with the item states the agent reported, by item key. A
/// reported item that no policy holds any more is left out: there is nothing left to name it by.
/// </summary>
public sealed class ShortcutsAgentView(IShortcutsResolver resolver, IShortcutsPolicyStore policies, IShortcutsAgentStateStore states)
    : IShortcutsAgentView
{
    public async Task<IReadOnlyList<ShortcutAgentRow>> GetRowsAsync(Guid agentId, CancellationToken ct)
    {
        var effective = (await resolver.ResolveManyAsync([agentId], ct))[agentId].Policy;
        var reported = (await states.GetItemsAsync([agentId], ct)).ToLookup(s => s.ItemKey);
        List<ShortcutAgentRow> rows = [];
        HashSet<string> shown = [];
        foreach (var item in (effective?.SentItems() ?? []))
        {
            string key = ShortcutKeys.Of(effective!.Id, item.Id);
            shown.Add(key);
            rows.AddRange(reported[key].Any()
                ? reported[key].Select(s => Row(key, effective, item, s))
                : [Row(key, effective, item, null)]);
        }
        var others = reported.Where(g => !shown.Contains(g.Key)).ToList();
        if (others.Count > 0)
        {
            var all = (await policies.GetPoliciesAsync(ct)).ToDictionary(p => p.Id);
            foreach (var group in others)
            {
                var item = ShortcutKeys.PolicyOf(group.Key) is { } pid && all.TryGetValue(pid, out var policy)
                    ? policy.Items.FirstOrDefault(i => ShortcutKeys.Of(pid, i.Id) == group.Key) : null;
                if (item is not null)
                {
                    rows.AddRange(group.Select(s => Row(group.Key, all[item.PolicyId], item, s)));
                }
            }
        }
        return rows;
    }

    private static ShortcutAgentRow Row(string key, ShortcutPolicyRecord policy, ShortcutItemRecord item, ShortcutItemStateRecord? state) =>
        new(key, policy.Id, policy.Name, item.Name, item.Kind, item.Action, item.Scope, item.Location, item.SubFolder,
            state?.Profile ?? "", state?.State, state?.Path ?? "", state?.Detail ?? "", state?.ReportedAt)
        {
            // The agent removed a shortcut it had placed itself.
            OwnedRemoved = (state?.Detail ?? "").Split(';', StringSplitOptions.TrimEntries).Any(c => c.StartsWith("RemovedOwned", StringComparison.Ordinal)),
        };
}

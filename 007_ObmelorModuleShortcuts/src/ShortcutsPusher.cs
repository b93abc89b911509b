using System.Security.Cryptography;
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Shortcuts;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The PUSH side: resolves the effective policy of agents and sends each one a "policy" message
/// with its enabled items, the icons they name, the kill switch and a lease. Every push is the
/// whole set, so the agent can apply it as it comes.
/// </summary>
public sealed class ShortcutsPusher(IShortcutsResolver resolver, IShortcutsSettingsStore settings, IShortcutsIconStore icons,
    ShortcutsSentHashes sentHashes, IModuleMessageSender sender, IModuleHost host, ILogger<ShortcutsPusher> logger)
    : IShortcutsPusher
{
    public Task<int> PushFleetAsync(bool force, CancellationToken ct) => PushAsync(host.GetConnectedAgentIds(), force, ct);

    public async Task<int> PushAsync(IReadOnlyCollection<Guid> agentIds, bool force, CancellationToken ct)
    {
        // Nothing is resolved or sent while the module is not licensed.
        if (host.IsModuleBlocked("shortcuts") || agentIds.Count == 0)
        {
            return 0;
        }
        var resolved = await resolver.ResolveManyAsync(agentIds, ct);
        var current = await settings.GetAsync(ct);
        var now = DateTimeOffset.Now;
        Dictionary<string, ShortcutsPolicyIcon?> iconCache = new(StringComparer.Ordinal);
        int sent = 0;
        foreach (var (agentId, effective) in resolved)
        {
            var wire = ToWire(effective, current, await IconsAsync(effective.Policy, iconCache, ct), now);
            // The lease is left out of the hash, so a set is "unchanged" however often it is renewed.
            string hash = Hash(wire with { LeaseUntil = default });
            if (!force && sentHashes.IsUnchanged(agentId, hash))
            {
                continue;
            }
            try
            {
                if (await sender.SendToAgentAsync(agentId, new ModuleMessage("shortcuts", "policy", Guid.NewGuid().ToString(),
                        JsonSerializer.Serialize(wire, ShortcutsWire.Json)), ct))
                {
                    sentHashes.Remember(agentId, hash);
                    sent++;
                    continue;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning("Shortcuts: the set could not be sent to one agent ({Error})", ex.GetType().Name);
            }
            // An agent that did not get it is sent the set again on the next push.
            sentHashes.Forget(agentId);
        }
        logger.LogDebug("Shortcuts: sent the effective set to {Sent} of {Count} agents", sent, resolved.Count);
        return sent;
    }

    /// <summary>
    /// The "policy" payload for one agent: the enabled items of its effective policy keyed
    /// "{policyId}:{itemId}", the icons given, and the lease from the settings (server clock).
    /// An unmanaged agent gets no policy id and no items.
    /// </summary>
    public static ShortcutsPolicy ToWire(ShortcutsEffectivePolicy effective, ShortcutsSettings s,
        IReadOnlyList<ShortcutsPolicyIcon> icons, DateTimeOffset now)
    {
        var p = effective.Policy;
        return new ShortcutsPolicy
        {
            PolicyId = p?.Id,
            Revision = p?.Revision,
            PolicyName = p?.Name,
            EnforcementEnabled = s.EnforcementEnabled,
            LeaseUntil = now.AddDays(s.LeaseDays),
            Items = p is null ? [] : p.SentItems().Select(i => new ShortcutsPolicyItem
            {
                Key = ShortcutKeys.Of(p.Id, i.Id), Os = i.Os, Kind = i.Kind, Action = i.Action, Scope = i.Scope, Location = i.Location,
                Name = i.Name, SubFolder = i.SubFolder.Length == 0 ? null : i.SubFolder, FullPath = i.FullPath, Target = i.Target,
                Arguments = i.Arguments, WorkingDirectory = i.WorkingDirectory, Comment = i.Comment, IconSha256 = i.IconSha256,
                IconIndex = i.IconIndex, Hotkey = i.Hotkey, RunStyle = i.RunStyle, OnlyIfTargetExists = i.OnlyIfTargetExists,
                RemoveWhenNotApplied = i.RemoveWhenNotApplied,
            }).ToList(),
            Icons = icons,
        };
    }

    /// <summary>The icons the policy's enabled items name, each read once per push; a hash no longer stored is left out.</summary>
    private async Task<IReadOnlyList<ShortcutsPolicyIcon>> IconsAsync(
        ShortcutPolicyRecord? policy, Dictionary<string, ShortcutsPolicyIcon?> cache, CancellationToken ct)
    {
        List<ShortcutsPolicyIcon> list = [];
        foreach (string sha in policy?.Items.Where(i => i.Enabled && i.IconSha256 is not null).Select(i => i.IconSha256!).Distinct() ?? [])
        {
            if (!cache.TryGetValue(sha, out var icon))
            {
                icon = await icons.GetAsync(sha, ct) is { } got ? new ShortcutsPolicyIcon(sha, got.Info.Format, got.Bytes) : null;
                cache[sha] = icon;
            }
            if (icon is not null)
            {
                list.Add(icon);
            }
        }
        return list;
    }

    private static string Hash(ShortcutsPolicy wire) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(wire, ShortcutsWire.Json)));
}

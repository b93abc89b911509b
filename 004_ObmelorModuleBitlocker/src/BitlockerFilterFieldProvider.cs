/*
 * Answers agent-list filter queries with one text value per agent, built from one of three stores.
 * GetValuesAsync reads the store behind the chosen field once for the whole batch. It then gives
 * each requested id an entry: "true" or "false" for the two Boolean fields, the sync-status enum
 * name for SyncStatus, or null where the store holds nothing for that agent. A field name that is
 * not one of the three leaves the returned map empty.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Agent-list filter fields: whether the operating-system volume is encrypted, the sync status, and whether a
/// recovery key is escrowed. A singleton over the module's singleton stores.
/// </summary>
public sealed class BitlockerFilterFieldProvider : IAgentFilterFieldProvider
{
    private readonly IBitlockerVolumeStore _volumes;
    private readonly IBitlockerSyncStateStore _sync;
    private readonly IBitlockerRecoveryKeyStore _keys;

    public BitlockerFilterFieldProvider(IBitlockerVolumeStore volumes, IBitlockerSyncStateStore sync, IBitlockerRecoveryKeyStore keys)
    {
        _volumes = volumes;
        _sync = sync;
        _keys = keys;
    }

    public string ModuleId => "bitlocker";

    /// <summary>
    /// The SyncStatus choices are every BitlockerSyncStatus name, the same strings GetValuesAsync
    /// writes with ToString.
    /// </summary>
    public IReadOnlyList<ModuleFilterField> Fields { get; } =
    [
        new ModuleFilterField("Encrypted", "Bitlocker.Field.Encrypted", ModuleFilterValueType.Bool),
        new ModuleFilterField("SyncStatus", "Bitlocker.Field.SyncStatus", ModuleFilterValueType.Enum, Enum.GetNames<BitlockerSyncStatus>()),
        new ModuleFilterField("KeyEscrowed", "Bitlocker.Field.KeyEscrowed", ModuleFilterValueType.Bool),
    ];

    public async Task<IReadOnlyDictionary<Guid, string?>> GetValuesAsync(string field, IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        var result = new Dictionary<Guid, string?>(agentIds.Count);
        // An empty batch returns an empty map at once, without touching any store.
        if (agentIds.Count == 0)
            return result;
        switch (field)
        {
            case "Encrypted":
                var volumes = await _volumes.GetManyAsync(agentIds, ct);
                // An agent counts as encrypted only if one of its stored volumes is an
                // operating-system volume whose conversion status is exactly "FullyEncrypted". An
                // agent with no stored volumes gets null, not "false".
                foreach (var id in agentIds)
                    result[id] = volumes.TryGetValue(id, out var v)
                        ? Bool(v.Any(x => x.Status.VolumeType == BitlockerVolumeType.OperatingSystem && x.Status.ConversionStatus == "FullyEncrypted"))
                        : null;
                break;
            case "SyncStatus":
                var sync = await _sync.GetManyAsync(agentIds, ct);
                foreach (var id in agentIds)
                    result[id] = sync.TryGetValue(id, out var s) ? s.Status.ToString() : null;
                break;
            case "KeyEscrowed":
                var keys = await _keys.GetKeysAsync(agentIds, ct);
                foreach (var id in agentIds)
                    result[id] = Bool(keys.ContainsKey(id));
                break;
        }
        return result;
    }

    /// <summary>
    /// Lower-case text for both Boolean fields.
    /// </summary>
    private static string Bool(bool b) => b ? "true" : "false";
}

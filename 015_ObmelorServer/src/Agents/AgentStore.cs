using Obmelor.Server.Data;

namespace Obmelor.Server.Agents;

/// <summary>
/// The host's <c>Agents</c> table.
/// </summary>
public sealed class AgentStore
{
    private readonly ModuleDb _db;

    public AgentStore(ModuleDb db) => _db = db;

    /// <summary>Stores the agent's connection fields; true when the agent id was not stored before.</summary>
    public async Task<bool> UpsertAsync(Guid agentId, string hostname, string operatingSystem, IReadOnlyCollection<string> tags, CancellationToken ct)
    {
        var now = DateTime.UtcNow.ToString("O");
        var known = await _db.QueryAsync<string>("SELECT Id FROM Agents WHERE Id = @Id", new { Id = agentId.ToString() }, ct);
        await _db.ExecuteAsync("""
            INSERT INTO Agents (Id, Hostname, OperatingSystem, Tags, FirstSeen, LastSeen)
            VALUES (@Id, @Hostname, @OperatingSystem, @Tags, @Now, @Now)
            ON CONFLICT (Id) DO UPDATE SET Hostname = excluded.Hostname, OperatingSystem = excluded.OperatingSystem,
                Tags = excluded.Tags, LastSeen = excluded.LastSeen
            """,
            new { Id = agentId.ToString(), Hostname = hostname, OperatingSystem = operatingSystem, Tags = string.Join(',', tags), Now = now }, ct);
        return known.Count == 0;
    }

    /// <summary>
    /// The given agents, or every agent when <paramref name="agentIds"/> is null; unknown ids
    /// are left out.
    /// </summary>
    public async Task<IReadOnlyList<AgentRow>> ListAsync(IReadOnlyCollection<Guid>? agentIds, CancellationToken ct)
    {
        if (agentIds is { Count: 0 })
            return [];
        var rows = agentIds is null
            ? await _db.QueryAsync<AgentRow>("SELECT Id, Hostname, OperatingSystem, Tags FROM Agents", null, ct)
            : await _db.QueryAsync<AgentRow>("SELECT Id, Hostname, OperatingSystem, Tags FROM Agents WHERE Id IN @Ids",
                new { Ids = agentIds.Select(id => id.ToString()).ToArray() }, ct);
        return rows;
    }
}

/// <summary>
/// One row of <c>Agents</c>; <see cref="Tags"/> is comma-separated.
/// </summary>
public sealed class AgentRow
{
    public string Id { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;

    public Guid AgentId => Guid.Parse(Id);

    public IReadOnlyList<string> TagList => Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

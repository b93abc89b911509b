using System.Collections.Concurrent;
using System.Text.Json;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// Configuration revisions (Mod_sysmon_Revisions), their XML content and the revision each agent
/// is expected to run (Mod_sysmon_AgentExpectations). Agents marked transient keep their
/// expectation in memory only.
/// </summary>
public sealed class SysmonRevisionStore
{
    private const string Select =
        "SELECT Id, Name, UploadedAt, UploadedBy, SizeBytes, ExpectedHash, PackageId, Note, ParentId, Source, "
        + "SchemaVersion, Valid, ErrorsJson, ConfigurationId, ConfigurationSeq FROM Mod_sysmon_Revisions";

    private const string Insert =
        "INSERT INTO Mod_sysmon_Revisions (Id, Name, UploadedAt, UploadedBy, SizeBytes, ExpectedHash, PackageId, "
        + "ParentId, Source, SchemaVersion, Valid, ErrorsJson) VALUES (@Id, @Name, @UploadedAt, @UploadedBy, @SizeBytes, "
        + "@ExpectedHash, @PackageId, @ParentId, @Source, @SchemaVersion, @Valid, @ErrorsJson)";

    private const string UpsertExpectation =
        "INSERT INTO Mod_sysmon_AgentExpectations (AgentId, RevisionId, Hash, DeployedAt, DeployedBy) "
        + "VALUES (@AgentId, @RevisionId, @Hash, @DeployedAt, @DeployedBy) ON CONFLICT (AgentId) DO UPDATE SET "
        + "RevisionId = excluded.RevisionId, Hash = excluded.Hash, DeployedAt = excluded.DeployedAt, DeployedBy = excluded.DeployedBy";

    private const string SelectContent = "SELECT StateValue FROM Mod_sysmon_State WHERE StateKey = @Key";

    private readonly IModuleDb _db;

    /// <summary>A key marks the agent transient; the value is its expectation, null until a deployment.</summary>
    private readonly ConcurrentDictionary<Guid, (int RevisionId, string Hash, DateTime DeployedAt, string DeployedBy)?> _transient = new();

    /// <summary>Ids are handed out as the highest plus one, so adds run one at a time.</summary>
    private readonly SemaphoreSlim _addLock = new(1, 1);

    public SysmonRevisionStore(IModuleDb db)
    {
        _db = db;
    }

    /// <summary>The content sits in the state table, base64, one key per revision.</summary>
    private static string ContentKey(int revisionId) => $"Content:{revisionId}";

    public SysmonRevision? Get(int id) => SysmonDb.Wait(() => GetAsync(id));

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<SysmonRevision> GetAll() =>
        SysmonDb.Wait(() => _db.QueryAsync<RevisionRow>($"{Select} ORDER BY Id", null)).Select(ToRevision).ToList();

    /// <summary>Null when the revision or its content is gone.</summary>
    public byte[]? GetContent(int id)
    {
        var value = SysmonDb.Wait(() => _db.QueryAsync<string?>(SelectContent, new { Key = ContentKey(id) })).FirstOrDefault();
        return value is null ? null : Convert.FromBase64String(value);
    }

    /// <summary>Keeps these agents' expectations in memory from now on, starting with none.</summary>
    public void MarkTransient(IEnumerable<Guid> agentIds)
    {
        foreach (var id in agentIds)
            _transient[id] = null;
    }

    /// <summary>Records that <paramref name="agentIds"/> are now expected to run the revision's hash.</summary>
    public void RecordDeployment(int revisionId, IReadOnlyCollection<Guid> agentIds, string deployedBy)
    {
        var revision = Get(revisionId)
            ?? throw new ArgumentException($"Revision {revisionId} not found.", nameof(revisionId));
        var now = DateTime.Now;
        var commands = new List<ModuleDbCommand>();
        foreach (var id in agentIds)
        {
            if (_transient.ContainsKey(id))
            {
                _transient[id] = (revisionId, revision.ExpectedHash, now, deployedBy);
                continue;
            }
            commands.Add(new(UpsertExpectation, new
            {
                AgentId = id.ToString(),
                RevisionId = revisionId,
                Hash = revision.ExpectedHash,
                DeployedAt = SysmonDb.Date(now),
                DeployedBy = deployedBy,
            }));
        }
        if (commands.Count > 0)
            SysmonDb.Wait(() => _db.ExecuteInTransactionAsync(commands));
    }

    /// <summary>
    /// Stores a new revision with its content and files it under its configuration by lineage. The
    /// id is assigned here, as the highest plus one, because the Id column numbers itself only on
    /// SQLite. A null <c>info.ExpectedHash</c> is computed from the content.
    /// </summary>
    public async Task<SysmonRevision> AddAsync(
        string name, string uploadedBy, byte[] content, int? parentId, SysmonRevisionInfo info, CancellationToken ct = default)
    {
        await _addLock.WaitAsync(ct);
        try
        {
            var id = (int)(await _db.QueryAsync<long>("SELECT COALESCE(MAX(Id), 0) + 1 FROM Mod_sysmon_Revisions", null, ct))[0];
            await _db.ExecuteInTransactionAsync(
            [
                new(Insert, new
                {
                    Id = id,
                    Name = name,
                    UploadedAt = SysmonDb.Date(DateTime.Now),
                    UploadedBy = uploadedBy,
                    SizeBytes = (long)content.Length,
                    ExpectedHash = info.ExpectedHash ?? SysmonConfigValidator.ComputeHash(content),
                    PackageId = Guid.Empty.ToString(),
                    ParentId = parentId,
                    Source = info.Origin,
                    info.SchemaVersion,
                    Valid = info.Valid is null ? (int?)null : info.Valid.Value ? 1 : 0,
                    ErrorsJson = JsonSerializer.Serialize(info.ValidationIssues),
                }),
                new(SysmonDb.UpsertState, new { Key = ContentKey(id), Value = Convert.ToBase64String(content) }),
                new(SysmonMigrations.GroupByLineageSql, null),
            ], ct);
            return await GetAsync(id, ct) ?? throw new InvalidOperationException($"Revision {id} was not stored.");
        }
        finally
        {
            _addLock.Release();
        }
    }

    private async Task<SysmonRevision?> GetAsync(int id, CancellationToken ct = default) =>
        (await _db.QueryAsync<RevisionRow>($"{Select} WHERE Id = @Id", new { Id = id }, ct)).Select(ToRevision).FirstOrDefault();

    private static SysmonRevision ToRevision(RevisionRow r) => new(
        (int)r.Id, r.Name, SysmonDb.Date(r.UploadedAt), r.UploadedBy, r.SizeBytes, r.ExpectedHash, Guid.Parse(r.PackageId),
        r.Note, (int?)r.ParentId, r.Source, r.SchemaVersion, r.Valid is null ? null : r.Valid != 0,
        r.ErrorsJson is null ? null : JsonSerializer.Deserialize<List<string>>(r.ErrorsJson),
        (int?)r.ConfigurationId, (int?)r.ConfigurationSeq);

    private sealed class RevisionRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string UploadedAt { get; set; } = "";
        public string UploadedBy { get; set; } = "";
        public long SizeBytes { get; set; }
        public string ExpectedHash { get; set; } = "";
        public string PackageId { get; set; } = "";
        public string? Note { get; set; }
        public long? ParentId { get; set; }
        public string? Source { get; set; }
        public string? SchemaVersion { get; set; }
        public long? Valid { get; set; }
        public string? ErrorsJson { get; set; }
        public long? ConfigurationId { get; set; }
        public long? ConfigurationSeq { get; set; }
    }
}

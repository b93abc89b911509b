using System.Security.Cryptography;
using Cerberus.Core.Interfaces;
using Microsoft.AspNetCore.DataProtection;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Agents;
using Obmelor.Server.Auth;
using Obmelor.Server.Data;
using Obmelor.Shared.DTOs;

namespace Obmelor.Server.Modules;

/// <summary>
/// The host side of <see cref="IModuleHost"/>: agents from the <c>Agents</c> table and the
/// connected set, groups from configuration, the licence check, secrets through Data Protection
/// and the secret credentials in the <c>Credentials</c> table.
/// </summary>
public sealed class ModuleHost : IModuleHost
{
    /// <summary>Permission a user needs to read a secret credential's value.</summary>
    public const string CredentialsUsePermission = "credentials.use";

    private readonly AgentStore _agents;
    private readonly AgentConnections _connections;
    private readonly IReadOnlyList<AgentGroupSettings> _groups;
    private readonly ICerberusLicense _license;
    private readonly IDataProtector _protector;
    private readonly UserDirectory _users;
    private readonly ModuleDb _db;

    public ModuleHost(AgentStore agents, AgentConnections connections, IConfiguration configuration, ICerberusLicense license,
        IDataProtectionProvider dataProtection, UserDirectory users, ModuleDb db)
    {
        _agents = agents;
        _connections = connections;
        _groups = configuration.GetSection("Groups").Get<List<AgentGroupSettings>>() ?? [];
        _license = license;
        _protector = dataProtection.CreateProtector("Obmelor.ModuleHost.Secrets");
        _users = users;
        _db = db;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ModuleAgentInfo>> GetAgentsAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default)
    {
        var connected = _connections.AgentIds.ToHashSet();
        var rows = await _agents.ListAsync(agentIds, ct);
        return rows.Select(r => new ModuleAgentInfo(r.AgentId, r.Hostname, r.OperatingSystem, connected.Contains(r.AgentId))).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Guid>> GetMatchingAgentIdsAsync(IReadOnlyList<CollectionFilterDto> filters, CancellationToken ct = default)
    {
        var rows = await _agents.ListAsync(null, ct);
        return rows.Where(r => AgentFilter.Matches(r, filters)).Select(r => r.AgentId).ToList();
    }

    /// <inheritdoc />
    public IReadOnlyCollection<Guid> GetConnectedAgentIds() => _connections.AgentIds;

    /// <inheritdoc />
    public Task<IReadOnlyList<ModuleAgentGroup>> GetAgentGroupsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ModuleAgentGroup>>(_groups.Select(g => new ModuleAgentGroup(g.Kind, g.Key, g.Name)).ToList());

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<Guid>?> GetAgentGroupMembersAsync(ModuleAgentGroupKind kind, string key, CancellationToken ct = default)
    {
        var group = FindGroup(kind, key);
        return group is null ? null : await GetMatchingAgentIdsAsync(group.Filters, ct);
    }

    /// <inheritdoc />
    public async Task<bool?> IsAgentInGroupAsync(ModuleAgentGroupKind kind, string key, Guid agentId, CancellationToken ct = default)
    {
        var group = FindGroup(kind, key);
        if (group is null)
            return null;
        var rows = await _agents.ListAsync([agentId], ct);
        return rows.Count == 1 && AgentFilter.Matches(rows[0], group.Filters);
    }

    /// <summary>
    /// The licence check: blocked unless the licence is valid and grants the module as a feature.
    /// </summary>
    public bool IsModuleBlocked(string moduleId) => !(_license.IsLicensed && _license.IsFeatureEnabled(moduleId));

    /// <inheritdoc />
    public Task<string> ProtectSecretAsync(string plaintext, CancellationToken ct = default) =>
        Task.FromResult(_protector.Protect(plaintext));

    /// <inheritdoc />
    public Task<string?> UnprotectSecretAsync(string protectedValue, CancellationToken ct = default)
    {
        try
        {
            return Task.FromResult<string?>(_protector.Unprotect(protectedValue));
        }
        catch (CryptographicException)
        {
            return Task.FromResult<string?>(null);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ModuleSecretCredential>> GetSecretCredentialsAsync(CancellationToken ct = default)
    {
        var rows = await _db.QueryAsync<CredentialRow>("SELECT Id, Name FROM Credentials ORDER BY Name", null, ct);
        return rows.Select(r => new ModuleSecretCredential(Guid.Parse(r.Id), r.Name)).ToList();
    }

    /// <summary>
    /// The credential's secret, or null when it is missing or does not decrypt.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException"><paramref name="requestedBy"/> lacks <c>credentials.use</c>.</exception>
    public async Task<string?> GetSecretCredentialValueAsync(Guid credentialId, string? requestedBy, CancellationToken ct = default)
    {
        if (!_users.Holds(requestedBy, CredentialsUsePermission))
            throw new UnauthorizedAccessException($"{requestedBy ?? "An anonymous caller"} may not use credentials.");
        var values = await _db.QueryAsync<string>("SELECT ProtectedValue FROM Credentials WHERE Id = @Id", new { Id = credentialId.ToString() }, ct);
        return values.Count == 0 ? null : await UnprotectSecretAsync(values[0], ct);
    }

    /// <summary>
    /// Stores a new secret credential; null when the name is already taken.
    /// </summary>
    public async Task<ModuleSecretCredential?> CreateSecretCredentialAsync(string name, string? description, string secretValue, string? createdBy, CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        var inserted = await _db.ExecuteAsync("""
            INSERT INTO Credentials (Id, Name, Description, ProtectedValue, CreatedBy, CreatedAt)
            VALUES (@Id, @Name, @Description, @ProtectedValue, @CreatedBy, @CreatedAt)
            ON CONFLICT (Name) DO NOTHING
            """,
            new { Id = id.ToString(), Name = name, Description = description, ProtectedValue = _protector.Protect(secretValue), CreatedBy = createdBy, CreatedAt = DateTime.UtcNow.ToString("O") }, ct);
        return inserted == 1 ? new ModuleSecretCredential(id, name) : null;
    }

    private AgentGroupSettings? FindGroup(ModuleAgentGroupKind kind, string key) =>
        _groups.FirstOrDefault(g => g.Kind == kind && string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase));

    private sealed class CredentialRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}

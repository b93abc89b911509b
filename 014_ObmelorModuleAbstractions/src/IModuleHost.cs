using Obmelor.Shared.DTOs;

namespace Obmelor.Module.Abstractions;

/// <summary>
/// What the host offers modules: its agent directory and groups, the licence check, secret
/// protection and the credential store.
/// </summary>
public interface IModuleHost
{
    /// <summary>The known agents among <paramref name="agentIds"/>; unknown ids are left out.</summary>
    Task<IReadOnlyList<ModuleAgentInfo>> GetAgentsAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default);

    /// <summary>Ids of the agents matching every filter.</summary>
    Task<IReadOnlyList<Guid>> GetMatchingAgentIdsAsync(IReadOnlyList<CollectionFilterDto> filters, CancellationToken ct = default);

    /// <summary>Ids of the agents connected now.</summary>
    IReadOnlyCollection<Guid> GetConnectedAgentIds();

    /// <summary>The collections and tags policies can target.</summary>
    Task<IReadOnlyList<ModuleAgentGroup>> GetAgentGroupsAsync(CancellationToken ct = default);

    /// <summary>Members of a group; null when there is no such group.</summary>
    Task<IReadOnlyCollection<Guid>?> GetAgentGroupMembersAsync(ModuleAgentGroupKind kind, string key, CancellationToken ct = default);

    /// <summary>Whether the agent is in the group; null when there is no such group.</summary>
    Task<bool?> IsAgentInGroupAsync(ModuleAgentGroupKind kind, string key, Guid agentId, CancellationToken ct = default);

    /// <summary>True when the module may not run: it is not licensed or is disabled.</summary>
    bool IsModuleBlocked(string moduleId);

    /// <summary>Encrypts a secret for storage.</summary>
    Task<string> ProtectSecretAsync(string plaintext, CancellationToken ct = default);

    /// <summary>Decrypts a value from <see cref="ProtectSecretAsync"/>; null when it cannot be decrypted.</summary>
    Task<string?> UnprotectSecretAsync(string protectedValue, CancellationToken ct = default);

    /// <summary>The stored secret credentials.</summary>
    Task<IReadOnlyList<ModuleSecretCredential>> GetSecretCredentialsAsync(CancellationToken ct = default);

    /// <summary>
    /// The value of a secret credential; null when it is missing. Throws
    /// <see cref="UnauthorizedAccessException"/> when <paramref name="requestedBy"/> may not use credentials.
    /// </summary>
    Task<string?> GetSecretCredentialValueAsync(Guid credentialId, string? requestedBy, CancellationToken ct = default);

    /// <summary>Stores a new secret credential; null when the name is already taken.</summary>
    Task<ModuleSecretCredential?> CreateSecretCredentialAsync(
        string name, string? description, string secretValue, string? createdBy, CancellationToken ct = default);
}

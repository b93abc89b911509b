using Obmelor.Module.Abstractions;
using Obmelor.Shared.DTOs;
using Obmelor.Shared.Enums;

namespace Obmelor.Tests.Sdk;

public class ModuleOsSupportTests
{
    [Theory]
    [InlineData("Windows", AgentOperatingSystem.Windows)]
    [InlineData("windows", AgentOperatingSystem.Windows)]
    [InlineData("macOS", AgentOperatingSystem.MacOs)]
    [InlineData("Linux", AgentOperatingSystem.Linux)]
    [InlineData("Windows 11", AgentOperatingSystem.Unknown)]
    [InlineData("1", AgentOperatingSystem.Unknown)]
    [InlineData("", AgentOperatingSystem.Unknown)]
    [InlineData(null, AgentOperatingSystem.Unknown)]
    public void Parse_MatchesFamilyNamesOnly(string? text, AgentOperatingSystem expected)
        => Assert.Equal(expected, ModuleOsSupport.Parse(text));

    [Fact]
    public void Supports_NullListSupportsEverySystem()
    {
        Assert.True(ModuleOsSupport.Supports(null, AgentOperatingSystem.Unknown));
        Assert.True(ModuleOsSupport.Supports(ModuleOsSupport.WindowsOnly, AgentOperatingSystem.Windows));
        Assert.False(ModuleOsSupport.Supports(ModuleOsSupport.WindowsOnly, AgentOperatingSystem.MacOs));
        Assert.False(ModuleOsSupport.Supports(ModuleOsSupport.WindowsOnly, AgentOperatingSystem.Unknown));
    }

    [Fact]
    public async Task UnsupportedAgents_OneLookup_KnownAgentsOnAnotherSystem()
    {
        var windows = Guid.NewGuid();
        var mac = Guid.NewGuid();
        var odd = Guid.NewGuid();
        var unknown = Guid.NewGuid();
        var host = new AgentsOnlyHost(
            new ModuleAgentInfo(windows, "pc-1", "Windows", true),
            new ModuleAgentInfo(mac, "mac-1", "MacOs", false),
            new ModuleAgentInfo(odd, "pc-2", "Win", true));

        var result = await ModuleOsSupport.UnsupportedAgentsAsync(
            host, ModuleOsSupport.WindowsOnly, [windows, mac, odd, unknown], CancellationToken.None);

        Assert.Equal(new HashSet<Guid> { mac, odd }, result.ToHashSet());
        Assert.Equal(1, host.Lookups);
    }

    [Fact]
    public async Task UnsupportedAgents_NoLimitOrNoAgents_AsksNothing()
    {
        var host = new AgentsOnlyHost(new ModuleAgentInfo(Guid.NewGuid(), "mac-1", "MacOs", true));

        Assert.Empty(await ModuleOsSupport.UnsupportedAgentsAsync(host, null, [Guid.NewGuid()], CancellationToken.None));
        Assert.Empty(await ModuleOsSupport.UnsupportedAgentsAsync(host, ModuleOsSupport.WindowsOnly, [], CancellationToken.None));
        Assert.Equal(0, host.Lookups);
    }

    /// <summary>A host that knows a fixed set of agents and offers nothing else.</summary>
    private sealed class AgentsOnlyHost(params ModuleAgentInfo[] agents) : IModuleHost
    {
        public int Lookups { get; private set; }

        public Task<IReadOnlyList<ModuleAgentInfo>> GetAgentsAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default)
        {
            Lookups++;
            return Task.FromResult<IReadOnlyList<ModuleAgentInfo>>(agents.Where(a => agentIds.Contains(a.AgentId)).ToList());
        }

        public Task<IReadOnlyList<Guid>> GetMatchingAgentIdsAsync(IReadOnlyList<CollectionFilterDto> filters, CancellationToken ct = default) => throw new NotSupportedException();
        public IReadOnlyCollection<Guid> GetConnectedAgentIds() => throw new NotSupportedException();
        public Task<IReadOnlyList<ModuleAgentGroup>> GetAgentGroupsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyCollection<Guid>?> GetAgentGroupMembersAsync(ModuleAgentGroupKind kind, string key, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool?> IsAgentInGroupAsync(ModuleAgentGroupKind kind, string key, Guid agentId, CancellationToken ct = default) => throw new NotSupportedException();
        public bool IsModuleBlocked(string moduleId) => throw new NotSupportedException();
        public Task<string> ProtectSecretAsync(string plaintext, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string?> UnprotectSecretAsync(string protectedValue, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ModuleSecretCredential>> GetSecretCredentialsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string?> GetSecretCredentialValueAsync(Guid credentialId, string? requestedBy, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ModuleSecretCredential?> CreateSecretCredentialAsync(string name, string? description, string secretValue, string? createdBy, CancellationToken ct = default) => throw new NotSupportedException();
    }
}

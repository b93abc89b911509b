using Obmelor.Module.Abstractions;
using Obmelor.Shared.DTOs;

namespace Obmelor.Server.Agents;

/// <summary>
/// One collection or tag from configuration <c>Groups</c>; its members are the agents that match
/// every filter.
/// </summary>
public sealed class AgentGroupSettings
{
    public ModuleAgentGroupKind Kind { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<CollectionFilterDto> Filters { get; set; } = [];
}

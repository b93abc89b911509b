using Obmelor.Shared.DTOs;
using Obmelor.Shared.Enums;

namespace Obmelor.Server.Agents;

/// <summary>
/// The filter code behind <c>GetMatchingAgentIdsAsync</c> and the configured groups. Field paths
/// of the connection fields: <c>Id</c>, <c>Hostname</c>, <c>OperatingSystem</c> and <c>Tags</c>
/// (matches when any tag matches). Text compares without case; an unknown field matches nothing.
/// </summary>
public static class AgentFilter
{
    /// <summary>
    /// True when the agent matches every filter.
    /// </summary>
    public static bool Matches(AgentRow agent, IReadOnlyList<CollectionFilterDto> filters) =>
        filters.All(filter => FieldValues(agent, filter.FieldPath).Any(value => Compare(value, filter)));

    private static IEnumerable<string> FieldValues(AgentRow agent, string fieldPath) => fieldPath.ToLowerInvariant() switch
    {
        "id" => [agent.Id],
        "hostname" => [agent.Hostname],
        "operatingsystem" => [agent.OperatingSystem],
        "tags" => agent.TagList,
        _ => []
    };

    private static bool Compare(string value, CollectionFilterDto filter) => filter.Operator switch
    {
        FilterOperator.StartsWith => value.StartsWith(filter.Value, StringComparison.OrdinalIgnoreCase),
        _ => false
    };
}

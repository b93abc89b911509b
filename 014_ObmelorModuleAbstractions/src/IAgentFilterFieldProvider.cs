namespace Obmelor.Module.Abstractions;

/// <summary>
/// Agent filter fields a module offers, named <c>Module.{ModuleId}.{Field}</c> in filters.
/// </summary>
public interface IAgentFilterFieldProvider
{
    string ModuleId { get; }

    IReadOnlyList<ModuleFilterField> Fields { get; }

    /// <summary>
    /// The field's value per agent as text; agents without data are absent, an unknown field gives an
    /// empty map.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, string?>> GetValuesAsync(string field, IReadOnlyCollection<Guid> agentIds, CancellationToken ct);
}

namespace Obmelor.Module.Abstractions;

/// <summary>
/// Tells open pages that a module's data changed; they subscribe through <see cref="IModuleAgentWatcher"/>.
/// </summary>
public interface IModuleAgentNotifier
{
    /// <summary>The module's data for one agent changed.</summary>
    Task NotifyAsync(Guid agentId, string moduleId, CancellationToken ct = default);

    /// <summary>The module's data changed for no one agent; watchers get <see cref="Guid.Empty"/> as agent id.</summary>
    Task NotifyModuleAsync(string moduleId, CancellationToken ct = default);
}

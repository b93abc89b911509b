using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Shared.Enums;

namespace Obmelor.Module.Abstractions;

/// <summary>
/// A feature module the server loads at start: its services, UI contributions and permissions.
/// </summary>
public interface IObmelorModule
{
    /// <summary>Short lower-case id, e.g. "bios"; used in routes, table names and messages.</summary>
    string ModuleId { get; }

    string DisplayName { get; }

    /// <summary>Operating systems the module manages; null means no limit.</summary>
    IReadOnlyCollection<AgentOperatingSystem>? SupportedOperatingSystems { get; }

    Version Version { get; }

    string? Description { get; }

    /// <summary>Registers the module's services in the host container before it is built.</summary>
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    IReadOnlyList<ModuleUiContribution> GetUiContributions();

    IReadOnlyList<ModulePermission> GetPermissions();
}

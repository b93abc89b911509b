using Microsoft.Extensions.Configuration;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// Registers the Sysmon schema, stores and the Development-only demo fleet with the host.
/// </summary>
public sealed class SysmonModule : IObmelorModule
{
    public string ModuleId => "sysmon";
    public string DisplayName => "Sysmon";
    /// <summary>
    /// Null: the module sees every agent and reports non-Windows ones as unsupported.
    /// </summary>
    public IReadOnlyCollection<AgentOperatingSystem>? SupportedOperatingSystems => null;
    public Version Version => new(1, 0, 0);
    public string? Description => "Sysmon configuration revisions and fleet status.";

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // The seeder is a hosted service, so the demo fleet and both stores it holds are singletons.
        services.AddSingleton<IModuleMigrationSource, SysmonMigrations>();
        services.AddSingleton<SysmonStatusStore>();
        services.AddSingleton<SysmonRevisionStore>();
        services.AddSingleton<SysmonDemoFleet>();
        services.AddHostedService<SysmonDemoFleetSeeder>();
    }

    public IReadOnlyList<ModuleUiContribution> GetUiContributions() => [];

    public IReadOnlyList<ModulePermission> GetPermissions() => [];
}

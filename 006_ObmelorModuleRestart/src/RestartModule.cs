/*
 * Plugs the restart module into the host. ConfigureServices registers its migrations, audit event
 * types, stores, services, agent message handlers, lease refresh, unlock handling, fleet filter
 * fields and MCP tools, while the UI and permission methods describe where it appears and who may
 * use it. Stores and MCP tools are singletons, and most services and handlers are scoped. All
 * three UI contributions require ViewPermission.
 */
using System;
using System.Collections.Generic;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Restart;

/// <summary>
/// Fleet restart management in Obmelor - policies, maintenance windows, a deadline, countdown and
/// snooze - enforced by the agent. Its tables are scoped to Mod_restart_*.
/// </summary>
public sealed class RestartModule : IObmelorModule
{
    /// <summary>
    /// GetPermissions returns both keys, and ViewPermission guards every UI contribution.
    /// </summary>
    public const string ViewPermission = "restart.view";
    public const string ManagePermission = "restart.manage";

    public string ModuleId => "restart";
    public string DisplayName => "Restart Policies";

    public IReadOnlyCollection<AgentOperatingSystem>? SupportedOperatingSystems => null;

    /// <summary>
    /// A new Version instance is created on each read, and its value is always 1.0.0.
    /// </summary>
    public Version Version => new(1, 0, 0);

    public string Description => "Fleet restart management: maintenance windows, deadlines, countdown and snooze, enforced by the agent.";

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IModuleMigrationSource, RestartMigrations>();
        services.AddSingleton<IModuleAuditEventTypes, RestartAuditEvents>();

        // Settings + policy definitions.
        services.AddSingleton<IRestartSettingsStore, RestartSettingsStore>();
        services.AddSingleton<IRestartPolicyStore, RestartPolicyStore>();
        services.AddScoped<IRestartPolicyService, RestartPolicyService>();

        // The agent's reported state.
        services.AddSingleton<IRestartAgentStateStore, RestartAgentStateStore>();
        // Four handlers are registered for ModuleMessageReceivedEvent: state, ack, unlock and
        // rotation. With Microsoft.Extensions.DependencyInjection, resolving an IEnumerable of
        // that interface yields all four, while a single resolve returns only the last one
        // registered.
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, RestartStateHandler>();

        // Resolution and delivery.
        services.AddScoped<IRestartPolicyResolver, RestartPolicyResolver>();
        services.AddScoped<IRestartPolicyPusher, RestartPolicyPusher>();
        // One trigger answers both an agent connecting and a targeting change.
        services.AddScoped<RestartConnectTrigger>();
        // These factories resolve the scoped RestartConnectTrigger, so within one scope both
        // handler interfaces get the same instance.
        services.AddScoped<IAgentEventHandler<AgentConnectedEvent>>(sp => sp.GetRequiredService<RestartConnectTrigger>());
        services.AddScoped<IEventHandler<RestartTargetingChangedEvent>>(sp => sp.GetRequiredService<RestartConnectTrigger>());

        // The applied-revision / hold loop.
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, RestartPolicyAckHandler>();

        // Lease refresh.
        services.AddScoped<ISchedulableAction, RestartRefreshLeasesAction>();
        // AddHostedService registers the refresher as a singleton that starts with the host,
        // separate from the scoped schedulable action above.
        services.AddHostedService<RestartLeaseRefresher>();

        // Unlock: the keys and the handlers for the agent's unlock messages.
        services.AddScoped<IRestartUnlockKeys, RestartFileVaultKeys>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, RestartUnlockHandler>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, RestartUnlockRotation>();

        services.AddScoped<IRestartFleetService, RestartFleetService>();
        services.AddScoped<IAgentFilterFieldProvider, RestartFilterFieldProvider>();

        // MCP tools.
        services.AddSingleton<IModuleMcpTool, RestartPoliciesTool>();
        services.AddSingleton<IModuleMcpTool, RestartEffectivePolicyTool>();
        services.AddSingleton<IModuleMcpTool, RestartAgentStateTool>();
        services.AddSingleton<IModuleMcpTool, RestartPendingFleetTool>();
    }

    /// <summary>
    /// Lists three entries: a nav item under the policies group, a policies summary and an agent
    /// details tab. Only the nav item and the tab set an Icon.
    /// </summary>
    public IReadOnlyList<ModuleUiContribution> GetUiContributions() => new[]
    {
        new ModuleUiContribution(ModuleSlots.NavGroup("policies"), "restart", "Restart.Policies.Title", typeof(RestartPoliciesTab), ViewPermission, 50)
        {
            Icon = "restart"
        },
        new ModuleUiContribution("Policies.Summary", "restart", "Restart.Policies.Title", typeof(RestartPoliciesSummary), ViewPermission, 50),
        new ModuleUiContribution("AgentDetails.Tab", "restart", "Restart.Tab.Title", typeof(RestartAgentTab), ViewPermission, 79) { Icon = "restart" }
    };

    /// <summary>
    /// View is paired with UserRole.User and manage with UserRole.Admin. The name and description
    /// arguments are keys, in the same form as the UI titles.
    /// </summary>
    public IReadOnlyList<ModulePermission> GetPermissions() => new[]
    {
        new ModulePermission(ViewPermission, "Restart.Permission.View.Name", "Restart.Permission.View.Description", UserRole.User),
        new ModulePermission(ManagePermission, "Restart.Permission.Manage.Name", "Restart.Permission.Manage.Description", UserRole.Admin)
    };
}

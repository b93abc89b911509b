/*
 * Registers the power management module with the host: its id, name, version, description,
 * Windows-only support, services, three UI contributions and two permissions. ConfigureServices
 * registers stores, sync state, locks and the status throttle as singletons, while the resolver,
 * sender, enforcement, result handlers and triggers are scoped. Agent messages and connections
 * arrive through event handlers, and a schedulable action is registered alongside them. The UI
 * entries and permissions share the view and manage constants.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Power;

/// <summary>Module manifest for Power Management: named power policies assigned to agents, tags and collections.</summary>
public sealed class PowerModule : IObmelorModule
{
    /// <summary>
    /// Referenced by both GetUiContributions and GetPermissions, so each UI entry and the matching
    /// permission definition use the same string.
    /// </summary>
    public const string ViewPermission = "power.view";
    public const string ManagePermission = "power.manage";

    public string ModuleId => "power";

    public string DisplayName => "Power Management";

    /// <summary>
    /// Static so the OS set can be read without an instance; the instance property below returns
    /// this same value.
    /// </summary>
    public static IReadOnlyCollection<AgentOperatingSystem> SupportedOs => ModuleOsSupport.WindowsOnly;
    public IReadOnlyCollection<AgentOperatingSystem> SupportedOperatingSystems => SupportedOs;

    public Version Version => new(1, 0, 0);

    public string Description => "Fleet power configuration: named power policies assigned to agents, tags and collections.";

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IModuleMigrationSource, PowerMigrations>();
        services.AddSingleton<IModuleAuditEventTypes, PowerAuditEvents>();

        services.AddSingleton<IPowerSettingsStore, PowerSettingsStore>();
        services.AddSingleton<IPowerPolicyStore, PowerPolicyStore>();
        services.AddScoped<IPowerPolicyResolver, PowerPolicyResolver>();
        services.AddScoped<IPowerSender, PowerSender>();

        services.AddSingleton<IPowerReportedStateStore, PowerReportedStateStore>();
        services.AddScoped<IAgentFilterFieldProvider, PowerFilterFieldProvider>();

        // Auto-convergence: per-agent sync state and the enforce/converge pipeline (ADR-057).
        services.AddSingleton<IPowerSyncStateStore, PowerSyncStateStore>();
        // Registered as a concrete singleton, so every scoped PowerEnforcement instance resolves
        // the same PowerAgentLocks object.
        services.AddSingleton<PowerAgentLocks>();
        services.AddScoped<IPowerEnforcement, PowerEnforcement>();

        // Agent results are wire-level async messages.
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, PowerStatusResultHandler>();
        // Several handlers are registered for ModuleMessageReceivedEvent; with the standard
        // container, enumerating that service type yields all of them.
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, PowerApplyResultHandler>();
        services.AddSingleton<PowerStatusThrottle>();

        // Enforcement triggers: agent reconnect, applied policy / targeting changes, periodic evaluation.
        services.AddScoped<PowerTriggers>();
        // The factory lambdas forward to the scoped PowerTriggers, so within one scope these three
        // interfaces resolve to a single shared instance instead of three separate ones.
        services.AddScoped<IAgentEventHandler<AgentConnectedEvent>>(sp => sp.GetRequiredService<PowerTriggers>());
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>>(sp => sp.GetRequiredService<PowerTriggers>());
        services.AddScoped<IEventHandler<PowerTargetingChangedEvent>>(sp => sp.GetRequiredService<PowerTriggers>());
        services.AddScoped<ISchedulableAction, PowerEvaluateAction>();

        // Module MCP tools (ADR-075): power policy / reported state inspection and apply.
        services.AddSingleton<IModuleMcpTool, PowerPoliciesTool>();
        services.AddSingleton<IModuleMcpTool, PowerEffectivePolicyTool>();
        services.AddSingleton<IModuleMcpTool, PowerReportedStateTool>();
        services.AddSingleton<IModuleMcpTool, PowerApplyTool>();
    }

    /// <summary>
    /// All three contributions require ViewPermission; the navigation entry sits in the "policies"
    /// group.
    /// </summary>
    public IReadOnlyList<ModuleUiContribution> GetUiContributions() =>
    [
        new(ModuleSlots.NavGroup("policies"), "power", "Power.Settings.Title", typeof(PowerSettingsTab), ViewPermission, 30)
        {
            Icon = "bolt",
        },
        new("Policies.Summary", "power", "Power.Settings.Title", typeof(PowerPoliciesSummary), ViewPermission, 30),
        new("AgentDetails.Tab", "power", "Power.Tab.Title", typeof(PowerAgentTab), ViewPermission, 77)
        {
            Icon = "maintenance",
        },
    ];

    /// <summary>
    /// View is paired with UserRole.Operator and manage with UserRole.Administrator.
    /// </summary>
    public IReadOnlyList<ModulePermission> GetPermissions() =>
    [
        new(ViewPermission, "Power.Permission.View.Name", "Power.Permission.View.Description", UserRole.Operator),
        new(ManagePermission, "Power.Permission.Manage.Name", "Power.Permission.Manage.Description", UserRole.Administrator),
    ];
}

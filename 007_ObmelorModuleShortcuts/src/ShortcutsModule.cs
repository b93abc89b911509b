/*
 * Registers the shortcuts module with the host: it wires its stores, services, event handlers,
 * background work and tools into dependency injection, and declares its UI entries and
 * permissions. Stores and ShortcutsSentHashes are singletons, so their state outlives any single
 * request scope and is shared by the scoped services that use them. The permission constants are
 * used both by the UI contributions and by the permission list.
 */
using System;
using System.Collections.Generic;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Shortcuts;

public sealed class ShortcutsModule : IObmelorModule
{
    /// <summary>
    /// These strings are the keys the UI contributions and GetPermissions refer to, so renaming one
    /// changes both places.
    /// </summary>
    public const string ViewPermission = "shortcuts.view";
    public const string ManagePermission = "shortcuts.manage";
    /// <summary>Permission to see exact file paths.</summary>
    public const string FullPathPermission = "shortcuts.fullpath";

    public string ModuleId => "shortcuts";
    public string DisplayName => "Shortcuts";
    public System.Collections.Generic.IReadOnlyCollection<AgentOperatingSystem>? SupportedOperatingSystems => null;
    public Version Version => new(1, 0, 0);
    public string? Description => "Fleet shortcut management: desktop, Start menu and link shortcuts created and kept by the agent.";

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IModuleMigrationSource, ShortcutsMigrations>();
        services.AddSingleton<IModuleAuditEventTypes, ShortcutsAuditEvents>();
        services.AddSingleton<IShortcutsSettingsStore, ShortcutsSettingsStore>();
        services.AddSingleton<IShortcutsPolicyStore, ShortcutsPolicyStore>();
        services.AddSingleton<IShortcutsIconStore, ShortcutsIconStore>();
        services.AddSingleton<IShortcutsAgentStateStore, ShortcutsAgentStateStore>();
        // Service, resolver, pusher and agent view are scoped, so each scope gets its own
        // instances while the singleton stores stay shared.
        services.AddScoped<IShortcutsService, ShortcutsService>();
        services.AddScoped<IShortcutsResolver, ShortcutsResolver>();
        // As a singleton, whatever this holds persists across scopes and is shared by every scoped
        // service that takes it.
        services.AddSingleton<ShortcutsSentHashes>();
        services.AddScoped<IShortcutsPusher, ShortcutsPusher>();
        services.AddScoped<IShortcutsAgentView, ShortcutsAgentView>();
        services.AddScoped<ShortcutsConnectTrigger>();
        // Both handler registrations resolve the one scoped ShortcutsConnectTrigger through a
        // factory, so within a scope the connect and targeting-changed events reach the same
        // instance.
        services.AddScoped<IAgentEventHandler<AgentConnectedEvent>>(sp => sp.GetRequiredService<ShortcutsConnectTrigger>());
        services.AddScoped<IEventHandler<ShortcutsTargetingChangedEvent>>(sp => sp.GetRequiredService<ShortcutsConnectTrigger>());
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, ShortcutsInboundHandler>();
        services.AddScoped<ISchedulableAction, ShortcutsRefreshLeasesAction>();
        // AddHostedService starts this with the host and keeps it running for the application's
        // lifetime.
        services.AddHostedService<ShortcutsLeaseRefresher>();
        services.AddScoped<IAgentFilterFieldProvider, ShortcutsFilterFieldProvider>();

        // Four tools are registered under the same interface, so resolving all IModuleMcpTool
        // services returns each of them.
        services.AddSingleton<IModuleMcpTool, ShortcutsPoliciesTool>();
        services.AddSingleton<IModuleMcpTool, ShortcutsEffectiveItemsTool>();
        services.AddSingleton<IModuleMcpTool, ShortcutsAgentStateTool>();
        services.AddSingleton<IModuleMcpTool, ShortcutsItemSaveTool>();
    }

    /// <summary>
    /// All three contributions require only ViewPermission to appear.
    /// </summary>
    public IReadOnlyList<ModuleUiContribution> GetUiContributions() =>
    [
        // Sidebar entry under Policies.
        new(ModuleSlots.NavGroup("policies"), "shortcuts", "Shortcuts.Nav.Title",
            typeof(ShortcutsPoliciesTab), ViewPermission, 60) { Icon = "open" },
        // Summary card on the Policies index page.
        new("Policies.Summary", "shortcuts", "Shortcuts.Nav.Title",
            typeof(ShortcutsPoliciesSummary), ViewPermission, 60),
        // Per-agent tab on agent details.
        new("AgentDetails.Tab", "shortcuts", "Shortcuts.Tab.Title",
            typeof(ShortcutsAgentTab), ViewPermission, 78) { Icon = "open" },
    ];

    /// <summary>
    /// Viewing defaults to UserRole.ReadOnly, while managing and seeing exact paths default to
    /// UserRole.Administrator.
    /// </summary>
    public IReadOnlyList<ModulePermission> GetPermissions() =>
    [
        new(ViewPermission, "Shortcuts.Permission.View.Name", "Shortcuts.Permission.View.Description",
            UserRole.ReadOnly),
        new(ManagePermission, "Shortcuts.Permission.Manage.Name", "Shortcuts.Permission.Manage.Description",
            UserRole.Administrator),
        new(FullPathPermission, "Shortcuts.Permission.FullPath.Name", "Shortcuts.Permission.FullPath.Description",
            UserRole.Administrator),
    ];
}

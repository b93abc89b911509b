/*
 * Describes the Bitlocker module to the host and wires all of its services into dependency
 * injection. The host sees its id, name, version, Windows-only OS support, permissions and UI
 * slots. ConfigureServices groups registrations by feature: status and escrow, enforcement, key
 * rotation, compliance, TPM+PIN, MCP tools, protect-and-manage and encrypt-and-manage. The stores
 * and the lock, correlation and signal holders are singletons, while most services that combine
 * them are scoped, so each scope gets its own service instances over shared state. The MCP tools
 * reuse the permission constants defined here.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>The Bitlocker module: fleet encryption status and recovery-key escrow on Windows agents.</summary>
public sealed class BitlockerModule : IObmelorModule
{
    /// <summary>
    /// These are permission keys. GetPermissions returns each one with a default role, and the
    /// tools refer to them through these constants rather than literals.
    /// </summary>
    public const string ViewPermission = "bitlocker.view";
    public const string ManagePermission = "bitlocker.manage";
    public const string RevealPermission = "bitlocker.reveal";
    public const string DecryptPermission = "bitlocker.decrypt";
    public const string PinRevealPermission = "bitlocker.pin.reveal";

    public string ModuleId => "bitlocker";

    public string DisplayName => "BitLocker";

    /// <summary>
    /// The list is static so other types can read it without an instance; the instance property
    /// below just forwards to it.
    /// </summary>
    public static IReadOnlyCollection<AgentOperatingSystem> SupportedOs => ModuleOsSupport.WindowsOnly;
    public IReadOnlyCollection<AgentOperatingSystem> SupportedOperatingSystems => SupportedOs;

    public Version Version => new(1, 0, 0);

    public string? Description => "Fleet BitLocker volume status, recovery-key escrow and encryption policy.";

    /// <summary>
    /// The configuration parameter is captured by the factory lambdas below, so settings such as
    /// the auto-protect cap are read from it when those services are resolved.
    /// </summary>
    public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        services.AddSingleton<IModuleMigrationSource, BitlockerMigrations>();
        services.AddSingleton<IBitlockerVolumeStore, BitlockerVolumeStore>();
        services.AddSingleton<IBitlockerRecoveryKeyStore, BitlockerRecoveryKeyStore>();
        services.AddSingleton<IModuleAuditEventTypes, BitlockerAuditEvents>();
        services.AddSingleton<BitlockerHostnames>();
        services.AddScoped<IBitlockerService, BitlockerService>();
        services.AddSingleton<IAgentFilterFieldProvider, BitlockerFilterFieldProvider>();
        // This event type gets five registrations in total across this method. With Microsoft DI,
        // each Add call for the same service type adds another registration, so resolving
        // IEnumerable yields all of them, while resolving a single instance returns the last one.
        services.AddSingleton<IAgentEventHandler<ModuleMessageReceivedEvent>, BitlockerMessageHandler>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, BitlockerEscrowHandler>();
        services.AddSingleton<IAgentEventHandler<AgentConnectedEvent>, BitlockerAgentConnectedHandler>();
        services.AddSingleton<IModuleLiveFeature, BitlockerLiveFeature>();

        // Enforcement
        services.AddSingleton<IBitlockerPolicyStore, BitlockerPolicyStore>();
        // The policy resolver is scoped, so it cannot safely be captured by a singleton. The
        // singleton auto-evaluator is handed IServiceScopeFactory instead.
        services.AddScoped<IBitlockerPolicyResolver, BitlockerPolicyResolver>();
        services.AddSingleton<IBitlockerSyncStateStore, BitlockerSyncStateStore>();
        services.AddSingleton<BitlockerAgentLocks>();
        services.AddSingleton<IBitlockerSettingsStore, BitlockerSettingsStore>();
        services.AddScoped<IBitlockerEnforcement, BitlockerEnforcement>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, BitlockerApplyResultHandler>();
        services.AddScoped<BitlockerEnforcementTriggers>();
        // The three lambdas resolve the concrete BitlockerEnforcementTriggers registration. Within
        // one scope, all three handler interfaces therefore get the same object rather than three
        // separate instances.
        services.AddScoped<IAgentEventHandler<AgentConnectedEvent>>(sp => sp.GetRequiredService<BitlockerEnforcementTriggers>());
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>>(sp => sp.GetRequiredService<BitlockerEnforcementTriggers>());
        services.AddScoped<IEventHandler<BitlockerTargetingChangedEvent>>(sp => sp.GetRequiredService<BitlockerEnforcementTriggers>());
        services.AddScoped<ISchedulableAction, BitlockerEvaluateAction>();
        // Built by hand so that the configuration passed to ConfigureServices reaches the
        // constructor. TimeProvider is fetched with GetService and is null when none is
        // registered.
        services.AddSingleton<BitlockerAutoEvaluator>(sp => new BitlockerAutoEvaluator(
            sp.GetRequiredService<IServiceScopeFactory>(), configuration,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BitlockerAutoEvaluator>>(),
            sp.GetService<TimeProvider>()));
        // The hosted service resolves the singleton above, so the running background instance and
        // anything that injects BitlockerAutoEvaluator share one object. Calling
        // AddHostedService<T>() without the factory would create a second instance.
        services.AddHostedService<BitlockerAutoEvaluator>(sp => sp.GetRequiredService<BitlockerAutoEvaluator>());

        // Key rotation
        services.AddSingleton<BitlockerRotationCorrelations>();
        services.AddScoped<IBitlockerRotation, BitlockerRotation>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, BitlockerRotateResultHandler>();
        services.AddScoped<ISchedulableAction, BitlockerRotateAction>();

        // Compliance
        services.AddScoped<IBitlockerCompliance, BitlockerCompliance>();

        // TPM+PIN
        services.AddSingleton<IBitlockerPinStore, BitlockerPinStore>();
        services.AddScoped<IBitlockerPinService, BitlockerPinService>();

        // MCP tools
        services.AddSingleton<IModuleMcpTool, BitlockerVolumesTool>();
        services.AddSingleton<IModuleMcpTool, BitlockerEffectivePolicyTool>();
        services.AddSingleton<IModuleMcpTool, BitlockerFleetStatusTool>();
        services.AddSingleton<IModuleMcpTool, BitlockerSetOverrideTool>();
        services.AddSingleton<IModuleMcpTool, BitlockerApplyTool>();
        services.AddSingleton<IModuleMcpTool, BitlockerRevealRecoveryKeyTool>();

        // Protect-and-manage
        services.AddSingleton<BitlockerEscrowSignals>();
        services.AddSingleton<IBitlockerProtectOpStore, BitlockerProtectOpStore>();
        // Built by hand so MaxAutoConcurrent can be set. Bitlocker:AutoProtect:MaxConcurrent falls
        // back to 5 when it is missing, non-numeric, zero or negative. For example, "3" gives 3,
        // while "0" or "abc" gives 5. The agent notifier is optional and may be null.
        services.AddScoped<IBitlockerProtectAndManage>(sp => new BitlockerProtectAndManage(
            sp.GetRequiredService<IModuleHost>(),
            sp.GetRequiredService<IBitlockerPolicyResolver>(),
            sp.GetRequiredService<IBitlockerPolicyStore>(),
            sp.GetRequiredService<IBitlockerSettingsStore>(),
            sp.GetRequiredService<IBitlockerVolumeStore>(),
            sp.GetRequiredService<IBitlockerRecoveryKeyStore>(),
            sp.GetRequiredService<IBitlockerProtectOpStore>(),
            sp.GetRequiredService<IBitlockerEnforcement>(),
            sp.GetRequiredService<IModuleMessageSender>(),
            sp.GetRequiredService<BitlockerEscrowSignals>(),
            sp.GetRequiredService<Obmelor.Audit.Abstractions.IAuditProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BitlockerProtectAndManage>>(),
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetService<IModuleAgentNotifier>())
        { MaxAutoConcurrent = int.TryParse(configuration["Bitlocker:AutoProtect:MaxConcurrent"], out int cap) && cap > 0 ? cap : 5 });
        services.AddSingleton<IModuleMcpTool, BitlockerProtectAndManageTool>();

        // Encrypt-and-manage
        services.AddScoped<IBitlockerEncryptAndManage>(sp => new BitlockerEncryptAndManage(
            sp.GetRequiredService<IModuleHost>(),
            sp.GetRequiredService<IBitlockerPolicyResolver>(),
            sp.GetRequiredService<IBitlockerPolicyStore>(),
            sp.GetRequiredService<IBitlockerSettingsStore>(),
            sp.GetRequiredService<IBitlockerVolumeStore>(),
            sp.GetRequiredService<IBitlockerRecoveryKeyStore>(),
            sp.GetRequiredService<IBitlockerProtectOpStore>(),
            sp.GetRequiredService<IBitlockerEnforcement>(),
            sp.GetRequiredService<IModuleMessageSender>(),
            sp.GetRequiredService<BitlockerEscrowSignals>(),
            sp.GetRequiredService<Obmelor.Audit.Abstractions.IAuditProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BitlockerEncryptAndManage>>(),
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetService<IModuleAgentNotifier>()));
        // The encrypt-and-manage factory just above passes the same constructor arguments as
        // protect-and-manage but sets no MaxAutoConcurrent, so that property keeps whatever value
        // the class gives it.
        services.AddSingleton<IAgentEventHandler<AgentConnectedEvent>, BitlockerEncryptConnectedHandler>();
        // This hosted service is added directly, so unlike the auto-evaluator it has no separate
        // singleton registration to resolve.
        services.AddHostedService<BitlockerEncryptProgress>();
        services.AddSingleton<IModuleMcpTool, BitlockerEncryptAndManageTool>();
    }

    /// <summary>
    /// There are three contributions, all gated by ViewPermission: an agent details tab, an entry
    /// in the policies navigation group, and a summary card on the Policies page. The last two
    /// share the settings title key.
    /// </summary>
    public IReadOnlyList<ModuleUiContribution> GetUiContributions() =>
    [
        new ModuleUiContribution(
            "AgentDetails.Tab",
            ModuleId,
            Title: "Bitlocker.Tab.Title",
            ComponentType: typeof(BitlockerAgentTab),
            Permission: ViewPermission,
            Order: 76)
        { Icon = "lock" },
        new ModuleUiContribution(
            ModuleSlots.NavGroup("policies"),
            ModuleId,
            Title: "Bitlocker.Settings.Title",
            ComponentType: typeof(BitlockerSettingsTab),
            Permission: ViewPermission,
            Order: 10)
        { Icon = "lock" },
        // Compliance card on the Policies page.
        new ModuleUiContribution(
            "Policies.Summary",
            ModuleId,
            Title: "Bitlocker.Settings.Title",
            ComponentType: typeof(BitlockerPoliciesSummary),
            Permission: ViewPermission,
            Order: 10)
    ];

    /// <summary>
    /// The default roles are Viewer for viewing, Operator for managing, and Admin for revealing
    /// keys, decrypting and revealing PINs.
    /// </summary>
    public IReadOnlyList<ModulePermission> GetPermissions() =>
    [
        new ModulePermission(ViewPermission, "Bitlocker.Permission.View.Name", "Bitlocker.Permission.View.Description", UserRole.Viewer),
        new ModulePermission(ManagePermission, "Bitlocker.Permission.Manage.Name", "Bitlocker.Permission.Manage.Description", UserRole.Operator),
        new ModulePermission(RevealPermission, "Bitlocker.Permission.Reveal.Name", "Bitlocker.Permission.Reveal.Description", UserRole.Admin),
        new ModulePermission(DecryptPermission, "Bitlocker.Permission.Decrypt.Name", "Bitlocker.Permission.Decrypt.Description", UserRole.Admin),
        new ModulePermission(PinRevealPermission, "Bitlocker.Permission.PinReveal.Name", "Bitlocker.Permission.PinReveal.Description", UserRole.Admin)
    ];
}

using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bios;

/// <summary>
/// The BIOS Configuration module (UC-861/UC-862). Agents on a supported vendor platform (HP,
/// Dell 2018+, Lenovo) read their BIOS settings through the vendor's own WMI provider and push
/// them on their agent connection; the service persists a per-(vendor, model) settings catalog -
/// attribute names, types, legal values, read-only/physical-presence flags - learned
/// incrementally, plus per-agent current values, surfaced on the BIOS policies page and the agent
/// details tab. Named per-vendor baselines describe desired settings, with compliance reported
/// per agent; remediation writes settings through the same WMI provider, recorded per (agent,
/// setting). Setup passwords are managed server-side through an escrow. All reads are
/// permission-gated.
/// </summary>
public sealed class BiosModule : IObmelorModule
{
    /// <summary>
    /// The view permission the UI page and the grid filters declare. Holders see the whole fleet's
    /// BIOS settings.
    /// </summary>
    public const string ViewPermission = "bios.view";

    /// <summary>Baseline CRUD (UC-863).</summary>
    public const string ManagePermission = "bios.baselines.manage";

    /// <summary>The write path (UC-871).</summary>
    public const string RemediatePermission = "bios.remediate";

    /// <summary>
    /// Setup-password management (UC-872): Set/Change/Clear through the platform's password interface.
    /// </summary>
    public const string PasswordPermission = "bios.password";

    public string ModuleId => "bios";
    public string DisplayName => "BIOS Configuration";

    /// <summary>BIOS/UEFI firmware settings are read on Windows only.</summary>
    public static IReadOnlyCollection<AgentOperatingSystem> SupportedOs => ModuleOsSupport.WindowsOnly;

    /// <inheritdoc />
    public IReadOnlyCollection<AgentOperatingSystem> SupportedOperatingSystems => SupportedOs;
    /// <summary>
    /// Independent of the migration ids, which alone decide schema changes.
    /// </summary>
    public Version Version => new(1, 0, 0);

    public string Description => "Fleet-learned BIOS/UEFI settings per agent and per hardware model.";

    /// <summary>
    /// Stores are singletons and services scoped. Three handlers register for
    /// ModuleMessageReceivedEvent side by side, so each one must ignore messages meant for the
    /// others.
    /// </summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IModuleMigrationSource, BiosMigrations>();
        services.AddSingleton<IBiosStore, BiosStore>();
        services.AddSingleton<IBiosBaselineStore, BiosBaselineStore>();
        services.AddSingleton<IBiosRemediationStore, BiosRemediationStore>();
        // Scoped, like the other services that act per request or per event, while the stores
        // below it are shared singletons.
        services.AddScoped<IBiosRemediator, BiosRemediator>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, BiosApplyResultHandler>();
        services.AddSingleton<IBiosPasswordEscrowStore, BiosPasswordEscrowStore>();
        services.AddScoped<IBiosPasswordService, BiosPasswordService>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, BiosPasswordResultHandler>();
        services.AddSingleton<IModuleAuditEventTypes, BiosAuditEvents>();
        services.AddScoped<BiosBaselineService>();
        services.AddScoped<BiosComplianceService>();
        services.AddScoped<IAgentFilterFieldProvider, BiosFilterFieldProvider>();
        services.AddScoped<IBiosSender, BiosSender>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, BiosReportHandler>();
        // Pairs with the daily refresher below: settings are re-read on connect as well as on a
        // timer.
        services.AddScoped<IAgentEventHandler<AgentConnectedEvent>, BiosConnectTrigger>();
        // Module-owned recurring refresh of BIOS agents' settings.
        services.AddHostedService<BiosDailyRefresher>();

        // State/config access, discoverable to an AI by permission: read BIOS state / read the model catalog
        services.AddSingleton<IModuleMcpTool, BiosAgentSettingsTool>();
        // MCP tools are singletons, so they resolve the scoped store from context.Services on each
        // call, never through their constructors.
        services.AddSingleton<IModuleMcpTool, BiosCatalogTool>();
        // UC-875: baselines / compliance read, baseline CRUD write, remediation.
        services.AddSingleton<IModuleMcpTool, BiosBaselinesTool>();
        services.AddSingleton<IModuleMcpTool, BiosComplianceTool>();
        services.AddSingleton<IModuleMcpTool, BiosBaselineSaveTool>();
        services.AddSingleton<IModuleMcpTool, BiosBaselineDeleteTool>();
        services.AddSingleton<IModuleMcpTool, BiosRemediateTool>();
        // UC-872: server-side setup-password management.
        services.AddSingleton<IModuleMcpTool, BiosPasswordTool>();
    }

    /// <summary>
    /// The nav page and the summary share the key "bios" and order 40 in different slots; all three
    /// contributions are gated by the view permission only.
    /// </summary>
    public IReadOnlyList<ModuleUiContribution> GetUiContributions() =>
    [
        // Dual mode (UC-866): the nav entry is the fleet page; per-agent detail lives on the
        // Agent Details tab below.
        new(ModuleSlots.NavGroup("policies"), "bios", "Bios.Nav.Title",
            typeof(BiosPoliciesPage), ViewPermission, 40) { Icon = "cpu" },
        new("Policies.Summary", "bios", "Bios.Nav.Title",
            typeof(BiosPoliciesSummary), ViewPermission, 40),
        new("AgentDetails.Tab", "bios", "Bios.Tab.Title",
            typeof(BiosAgentTab), ViewPermission, 78) { Icon = "cpu" }
    ];

    /// <summary>
    /// The fourth argument is the minimum role each permission is granted to: Viewer reads, Editor
    /// manages baselines, and Operator runs remediation and password changes.
    /// </summary>
    public IReadOnlyList<ModulePermission> GetPermissions() =>
    [
        new(ViewPermission, "Bios.Permission.View.Name", "Bios.Permission.View.Description", UserRole.Viewer),
        new(ManagePermission, "Bios.Permission.Manage.Name", "Bios.Permission.Manage.Description", UserRole.Editor),
        // bios.remediate and bios.password are distinct, independently grantable scopes: one
        // applies setting values, the other changes a credential used for firmware authentication.
        new(RemediatePermission, "Bios.Permission.Remediate.Name", "Bios.Permission.Remediate.Description", UserRole.Operator),
        new(PasswordPermission, "Bios.Permission.Password.Name", "Bios.Permission.Password.Description", UserRole.Operator)
    ];
}

/// <summary>
/// A caller's request to <see cref="IBiosPasswordService"/>: which vendor dispatch to run, and
/// the cleartext passwords involved. Its text form shows the mode only, never a password.
/// </summary>
public sealed record BiosPasswordRequest(
    BiosPasswordMode Mode,
    string? NewPassword = null,
    string? CurrentPassword = null)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would print NewPassword and
    /// CurrentPassword. Any member added later must be kept out of this text if it is secret.
    /// </summary>
    public override string ToString() => $"BiosPasswordRequest {{ Mode = {Mode} }}";
}

/// <summary>
/// The server's own reply to one <see cref="BiosPasswordMode"/> request, vendor-shaped: the
/// vendor's return code, its message and whether a password is set afterwards.
/// </summary>
public sealed record BiosPasswordResult(
    string Vendor,
    BiosPasswordOutcome Outcome,
    string? ReturnCode,
    string? Message,
    bool? IsSetAfter);

/*
 * Registers the macOS-only FileVault module. Its migration source, key store, audit events,
 * service, message and connection handlers, and a recovery-key reveal tool go into dependency
 * injection. It adds one agent-details tab gated by the bitlocker.view permission and declares no
 * permissions of its own.
 */
using System;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// FileVault personal recovery-key escrow and rotation module (macOS).
/// </summary>
public sealed class FileVaultModule : IObmelorModule
{
    public static readonly IReadOnlyCollection<AgentOperatingSystem> SupportedOs =
    [
        AgentOperatingSystem.MacOs,
    ];

    /// <summary>
    /// Has the same value as FileVaultMessages.ModuleId, which the migration source reports, but is
    /// written here as a separate literal.
    /// </summary>
    public string ModuleId => "filevault";

    public string DisplayName => "FileVault";

    public IReadOnlyCollection<AgentOperatingSystem> SupportedOperatingSystems => SupportedOs;

    public Version Version => new(1, 0, 0);

    public string Description => "FileVault personal recovery-key escrow and rotation for macOS agents (licensed with BitLocker).";

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IModuleMigrationSource, FileVaultMigrations>();
        services.AddSingleton<IFileVaultKeyStore, FileVaultKeyStore>();
        services.AddSingleton<IModuleAuditEventTypes, FileVaultAuditEvents>();
        // TryAdd keeps any earlier BitlockerHostnames registration, so modules that register the
        // same type share one singleton.
        services.TryAddSingleton<BitlockerHostnames>();
        services.AddScoped<IFileVaultService, FileVaultService>();
        services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, FileVaultMessageHandler>();
        services.AddSingleton<IAgentEventHandler<AgentConnectedEvent>, FileVaultAgentConnectedHandler>();
        services.AddSingleton<IModuleMcpTool, FileVaultRevealRecoveryKeyTool>();
    }

    public IReadOnlyList<ModuleUiContribution> GetUiContributions() =>
    [
        new ModuleUiContribution(
            "AgentDetails.Tab",
            "filevault",
            "FileVault.Tab.Title",
            typeof(FileVaultAgentTab),
            "bitlocker.view",
            77)
        {
            Icon = "lock",
        },
    ];

    /// <summary>
    /// Returns an empty list. The tab above depends on bitlocker.view, which this module does not
    /// declare.
    /// </summary>
    public IReadOnlyList<ModulePermission> GetPermissions() => Array.Empty<ModulePermission>();
}

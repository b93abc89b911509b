using Cerberus.Client.DependencyInjection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bios;
using Obmelor.Module.Bitlocker;
using Obmelor.Module.Power;
using Obmelor.Module.Restart;
using Obmelor.Module.Shortcuts;
using Obmelor.Module.Sysmon;
using Obmelor.Server.Agents;
using Obmelor.Server.Audit;
using Obmelor.Server.Auth;
using Obmelor.Server.Components;
using Obmelor.Server.Data;
using Obmelor.Server.Events;
using Obmelor.Server.Mcp;
using Obmelor.Server.Modules;
using Obmelor.Server.Scheduling;
using Obmelor.Shared.Authorization;
using Obmelor.Shared.Enums;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var services = builder.Services;

// The modules of this server; each module joins with one line here.
IObmelorModule[] modules =
[
    new BiosModule(),
    new FileVaultModule(),
    new BitlockerModule(),
    new PowerModule(),
    new RestartModule(),
    new ShortcutsModule(),
    new SysmonModule(),
];
var catalog = new ModuleCatalog(modules);
services.AddSingleton(catalog);

// Data: the database file, the Data Protection keys and the audit log live here.
var dataDirectory = Path.GetFullPath(configuration["DataDirectory"] ?? "data", builder.Environment.ContentRootPath);
Directory.CreateDirectory(dataDirectory);
services.AddSingleton(ModuleDb.FromConfiguration(configuration, dataDirectory));
services.AddSingleton<IModuleDb>(sp => sp.GetRequiredService<ModuleDb>());
services.AddSingleton<MigrationRunner>();
services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDirectory, "keys")));
services.AddObmelorAudit(configuration, dataDirectory);

// Licence: the product's CA certificate is not part of this tree and none is made, so
// CaCertificatePem stays empty and every licence is refused: IsModuleBlocked is true for all.
services.AddCerberus(options =>
{
    options.ProductCode = "obmelor";
    options.LicenseFilePath = Path.Combine(dataDirectory, "license.cer");
});

// Agents, events and the module SDK's host services.
services.AddSignalR();
services.AddHttpContextAccessor();
services.AddSingleton<AgentStore>();
services.AddSingleton<AgentConnections>();
services.AddSingleton<EventDispatcher>();
services.AddSingleton<IEventPublisher>(sp => sp.GetRequiredService<EventDispatcher>());
services.AddSingleton<IModuleMessageSender, ModuleMessageSender>();
services.AddSingleton<AgentUpdateBus>();
services.AddSingleton<IModuleAgentNotifier>(sp => sp.GetRequiredService<AgentUpdateBus>());
services.AddSingleton<IModuleAgentWatcher>(sp => sp.GetRequiredService<AgentUpdateBus>());
services.AddSingleton<IModuleCron, ModuleCron>();
services.AddSingleton<IModuleHost, ModuleHost>();

// The scheduler: named jobs, which a hosted service runs when their cron expression fires.
services.AddSingleton<ScheduledJobStore>();
services.AddSingleton<ScheduledJobWorker>();
services.AddHostedService(sp => sp.GetRequiredService<ScheduledJobWorker>());

// Sign-in stand-in: users from configuration, one policy "perm:<id>" per permission, held by
// role rank.
var permissions = new Dictionary<string, UserRole>(StringComparer.Ordinal)
{
    [ModuleHost.CredentialsUsePermission] = UserRole.Operator,
    ["credentials.manage"] = UserRole.Admin
};
foreach (var permission in modules.SelectMany(m => m.GetPermissions()))
    permissions[permission.Id] = permission.DefaultRole;
var users = new UserDirectory(configuration.GetSection("Users").Get<List<UserAccount>>() ?? [], permissions);
services.AddSingleton(users);
services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
{
    options.LoginPath = "/login";
    // REST callers get the status code rather than a redirect to the login page.
    options.Events.OnRedirectToLogin = context => StatusOrRedirect(context, StatusCodes.Status401Unauthorized);
    options.Events.OnRedirectToAccessDenied = context => StatusOrRedirect(context, StatusCodes.Status403Forbidden);
});
services.AddAuthorization(options =>
{
    foreach (var id in permissions.Keys)
        options.AddPolicy(PermissionPolicy.For(id), policy => policy.RequireAuthenticatedUser().RequireAssertion(c => users.Holds(c.User, id)));
});

builder.AddObmelorUi();
services.AddObmelorMcp();

// Enums travel as names over REST, as the module APIs expect ("names only").
var mvc = services.AddControllers().AddJsonOptions(o => o.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
foreach (var assembly in catalog.Assemblies)
    mvc.AddApplicationPart(assembly);
foreach (var module in modules)
    module.ConfigureServices(services, configuration);

var app = builder.Build();
await app.Services.GetRequiredService<MigrationRunner>().RunAsync();

app.UseAuthentication();
app.UseAuthorization();
app.MapObmelorUi();
app.MapObmelorMcp();
app.MapAccountEndpoints();
app.MapControllers();
app.MapHub<AgentHub>(AgentHub.Path);
app.Run();

static Task StatusOrRedirect(Microsoft.AspNetCore.Authentication.RedirectContext<CookieAuthenticationOptions> context, int status)
{
    if (context.Request.Path.StartsWithSegments("/api") || context.Request.Path.StartsWithSegments(McpSetup.Path))
        context.Response.StatusCode = status;
    else
        context.Response.Redirect(context.RedirectUri);
    return Task.CompletedTask;
}

/// <summary>
/// The server program; public and partial so tests can start it with WebApplicationFactory.
/// </summary>
public partial class Program;

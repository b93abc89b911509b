using Obmelor.Module.Abstractions;
using Obmelor.Server.Modules;
using Obmelor.Server.Scheduling;
using Obmelor.Server.Services;

namespace Obmelor.Server.Components;

/// <summary>
/// The UI shell: interactive server Blazor over the host's and the modules' pages, the text
/// tables, the toasts and the scheduler's runner. Pages need a signed-in user, except the login
/// page.
/// </summary>
public static class UiSetup
{
    public static WebApplicationBuilder AddObmelorUi(this WebApplicationBuilder builder)
    {
        // The framework's script (blazor.web.js) is a static web asset of the build; map it outside
        // Development too, so that `dotnet run` serves it.
        builder.WebHost.UseStaticWebAssets();
        var services = builder.Services;
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddCascadingAuthenticationState();
        services.AddSingleton<ILocalizationService>(sp =>
            new LocalizationService([typeof(UiSetup).Assembly, .. sp.GetRequiredService<ModuleCatalog>().Assemblies]));
        services.AddScoped<ModuleToasts>();
        services.AddScoped<IModuleToasts>(sp => sp.GetRequiredService<ModuleToasts>());
        services.AddScoped<ModuleUi>();
        services.AddSingleton<ScheduledActionRunner>();
        return builder;
    }

    /// <summary>Call after <c>UseAuthorization</c>.</summary>
    public static WebApplication MapObmelorUi(this WebApplication app)
    {
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies([.. app.Services.GetRequiredService<ModuleCatalog>().Assemblies])
            .RequireAuthorization();
        return app;
    }
}

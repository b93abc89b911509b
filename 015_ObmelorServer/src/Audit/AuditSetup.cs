using Obmelor.Audit.Abstractions;
using Obmelor.Audit.File;

namespace Obmelor.Server.Audit;

/// <summary>
/// Registers <see cref="IAuditProvider"/>: a <see cref="MultiAuditProvider"/> over the
/// <see cref="FileAuditProvider"/>, whose settings come from configuration <c>Audit</c>
/// (<c>Directory</c>, relative to the data directory, <c>FilePrefix</c>, <c>BufferSize</c>).
/// </summary>
public static class AuditSetup
{
    public static IServiceCollection AddObmelorAudit(this IServiceCollection services, IConfiguration configuration, string dataDirectory)
    {
        services.AddSingleton<IAuditProvider>(sp =>
        {
            var settings = configuration.GetSection("Audit").GetChildren()
                .Where(c => c.Value is not null)
                .ToDictionary(c => c.Key, c => c.Value!, StringComparer.OrdinalIgnoreCase);
            settings["Directory"] = Path.GetFullPath(settings.GetValueOrDefault("Directory") ?? "audit", dataDirectory);

            var file = new FileAuditProvider { Logger = sp.GetRequiredService<ILogger<FileAuditProvider>>() };
            file.InitializeAsync(settings).GetAwaiter().GetResult();
            return new MultiAuditProvider(file, [], sp.GetRequiredService<ILogger<MultiAuditProvider>>());
        });
        return services;
    }
}

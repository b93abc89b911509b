using System;
using Microsoft.Extensions.DependencyInjection;
using Cerberus.Core.Interfaces;

namespace Cerberus.Client.DependencyInjection;

/// <summary>
/// Extension methods for configuring Cerberus licensing in dependency injection containers.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Cerberus license validation to the service collection.
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    /// <param name="configureOptions">Action to configure Cerberus options.</param>
    /// <returns>The configured service collection (fluent API).</returns>
    /// <exception cref="ArgumentNullException">If any parameter is null.</exception>
    public static IServiceCollection AddCerberus(this IServiceCollection services, Action<CerberusOptions> configureOptions)
    {
        System.ArgumentNullException.ThrowIfNull(services);
        System.ArgumentNullException.ThrowIfNull(configureOptions);

        services.Configure(configureOptions);
        // Registered as a singleton, so the license file is read and validated once on first
        // resolution; later file or clock changes are not seen.
        services.AddSingleton<ICerberusLicense>(provider =>
        {
            var options = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<CerberusOptions>>().Value;
            return CerberusValidator.Load(options.LicenseFilePath, options.CaCertificatePem, options.ProductCode, options);
        });
        return services;
    }
}

using DormeVia.Storage.Aws.CloudFront;
using DormeVia.Storage.Aws.CloudFront.Configuration;
using DormeVia.Storage.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DormeVia.Storage.Registration;

/// <summary>
/// Extension methods for registering CloudFront services in the dependency injection container.
/// </summary>
public static class CloudFrontRegistration
{
    /// <summary>
    /// Registers CloudFront generated keyed services in the specified host application builder.
    /// </summary>
    /// <param name="builder">The host application builder to register the services in.</param>
    /// <returns>The host application builder.</returns>
    public static IHostApplicationBuilder AddCloudFront(this IHostApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder, nameof(builder));
        AddCloudFront(builder.Services, builder.Configuration);

        return builder;
    }

    /// <summary>
    /// Registers CloudFront generated keyed services in the specified service collection.
    /// </summary>
    /// <param name="services">The service collection to register the services in.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddCloudFront(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Options are read once at registration time, so later configuration reloads do not reach
        // the generator.
        var cloudFrontConfig = configuration
            .GetSection("CloudFront")
            .Get<CloudFrontPreSignedUrlGeneratorOptions>()
            ?? throw new Exception("CloudFront configuration is not set.");

        // Keyed only, so resolving IPreSignedUrlGenerator without the "CloudFront" key still
        // returns the storage generator.
        services.AddKeyedSingleton<IPreSignedUrlGenerator, CloudFrontPreSignedUrlGenerator>(
            "CloudFront",
            (sp, _) => new CloudFrontPreSignedUrlGenerator(
                sp.GetRequiredService<ILoggerFactory>().CreateLogger<CloudFrontPreSignedUrlGenerator>(),
                cloudFrontConfig));

        return services;
    }
}

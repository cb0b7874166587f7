using DormeVia.Storage.Minio;
using DormeVia.Storage.Minio.Configuration;
using DormeVia.Storage.Registration.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DormeVia.Storage.Registration;

/// <summary>
/// Provides extension methods for registering a Minio client with the host application builder.
/// </summary>
public static class MinioClientRegistration
{
    /// <summary>
    /// Registers a Minio client with the host application builder.
    /// </summary>
    /// <param name="hostBuilder">The host application builder.</param>
    /// <returns>The host application builder with the registered Minio services.</returns>
    public static IHostApplicationBuilder RegisterMinioClient(this IHostApplicationBuilder hostBuilder)
    {
        // Unlike the other host overloads, a null builder is not checked here and fails on the
        // Services access.
        hostBuilder.Services.RegisterMinioClient(hostBuilder.Configuration);

        return hostBuilder;
    }

    /// <summary>
    /// Registers the Minio client with the specified service collection.
    /// </summary>
    /// <param name="services">The service collection to register the Minio client with.</param>
    /// <param name="configuration">The configuration containing the Minio settings.</param>
    /// <returns>The service collection with the registered Minio client.</returns>
    public static IServiceCollection RegisterMinioClient(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Returns null when the Minio section is missing or empty, which is turned into an
        // exception here.
        var minioConfiguration = configuration
            .GetSection("Minio")
            .Get<MinioConfiguration>()
            ?? throw new Exception("Minio configuration is not set.");

        return services.RegisterMinioClient(minioConfiguration);
    }

    /// <summary>
    /// Registers a Minio client to the specified service collection.
    /// </summary>
    /// <param name="services">The service collection to register the Minio client to.</param>
    /// <param name="minioConfiguration">The Minio configuration.</param>
    /// <returns>Returns the service collection with the registered Minio client.</returns>
    public static IServiceCollection RegisterMinioClient(
        this IServiceCollection services,
        MinioConfiguration minioConfiguration)
    {
        // If a non-keyed Minio client is already registered,
        // keep the existing registration and do not register another one.
        if (services.Any(sd => sd.ServiceType == typeof(global::Minio.IMinioClient) && !sd.IsKeyedService))
        {
            // Keyed Minio clients do not count, so a keyed registration still lets a default one
            // be added.
            return services;
        }

        // The client is built eagerly during registration, not when it is first resolved, so bad
        // settings surface at startup.
        var minioClient = MinioFactory.CreateClient(new MinioOptions
        {
            Endpoint = minioConfiguration.Endpoint,
            AccessKey = minioConfiguration.AccessKey,
            SecretKey = minioConfiguration.SecretKey,
            Region = minioConfiguration.Region,
            UseSsl = minioConfiguration.UseSsl,
        });

        // Registered as an instance, so the container hands out this exact client and disposes of
        // it with the container.
        return services.AddSingleton<global::Minio.IMinioClient>(minioClient);
    }
}

using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Abstractions.Null;
using DormeVia.Storage.Aws;
using DormeVia.Storage.Aws.Configuration;
using DormeVia.Storage.Minio;
using DormeVia.Storage.Minio.Configuration;
using DormeVia.Storage.Registration.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DormeVia.Storage.Registration;

/// <summary>
/// Provides extension methods for registering storage-related services in the dependency injection container.
/// </summary>
public static class StorageServicesRegistration
{
    /// <summary>
    /// Section name shared by AddStorage, AddStorageInfrastructure and AddMinioStorage.
    /// </summary>
    private static string _configurationSectionName = "Storage";

    /// <summary>
    /// Registers storage services with configuration from the host application builder.
    /// </summary>
    /// <param name="builder">The host application builder.</param>
    /// <returns>The host application builder with registered storage services.</returns>
    public static IHostApplicationBuilder AddStorage(this IHostApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder, nameof(builder));
        AddStorage(builder.Services, builder.Configuration);

        return builder;
    }

    /// <summary>
    /// Registers storage services with configuration.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The service collection with registered storage services.</returns>
    public static IServiceCollection AddStorage(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
        // A missing Storage section binds to null and stops startup here; an unknown Client value
        // fails to bind instead.
        var storageConfig = configuration
            .GetSection(_configurationSectionName)
            .Get<StorageConfiguration>()
            ?? throw new Exception("Invalid storage configuration.");

        // The same bound object is exposed as IStorageConfiguration and used for the rest of
        // registration.
        services.AddSingleton<IStorageConfiguration>(storageConfig);

        services.AddStorage(configuration, storageConfig);
        return services;
    }

    /// <summary>
    /// Registers storage services with configuration and storage configuration.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <param name="storageConfiguration">The storage configuration.</param>
    /// <returns>The service collection with registered storage services.</returns>
    public static IServiceCollection AddStorage(
        this IServiceCollection services,
        IConfiguration configuration,
        StorageConfiguration storageConfiguration)
    {
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

        // Client defaults to S3 when the configuration omits it, since S3 is the first enum value.
        switch (storageConfiguration.Client)
        {
            case StorageConfiguration.StorageSdk.S3:
                services.RegisterS3(configuration, storageConfiguration);

                break;
            case StorageConfiguration.StorageSdk.Minio:
                services.RegisterMinio(configuration, storageConfiguration);

                break;
            default:
                throw new InvalidOperationException("Storage client is not supported.");
        }

        // Client constructors and keyed factories require ILoggerFactory, so logging must be
        // present in every path.
        services.AddLogging();
        return services;
    }

    /// <summary>
    /// Registers storage infrastructure services (only clients, no helper classes) based on configuration
    /// and works with keyed services properly.
    /// </summary>
    /// <param name="builder">The host application builder builder.</param>
    /// <returns>Returns the host application builder with registered storage services.</returns>
    public static IHostApplicationBuilder AddStorageInfrastructure(this IHostApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder, nameof(builder));
        AddStorageInfrastructure(builder.Services, builder.Configuration);

        return builder;
    }

    /// <summary>
    /// Registers storage infrastructure services (only clients, no helper classes) based on configuration
    /// and works with keyed services properly.
    /// </summary>
    /// <param name="services">The service collection to register storage services into.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>Returns the service collection with registered storage services.</returns>
    public static IServiceCollection AddStorageInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

        // Get the configuration first to determine which client type to use
        var storageConfig = configuration
            .GetSection(_configurationSectionName)
            .Get<StorageConfiguration>()
            ?? throw new Exception("Invalid storage configuration.");

        switch (storageConfig.Client)
        {
            case StorageConfiguration.StorageSdk.S3:
                // Clients only: no IStorageClient or pre-signed URL generators are registered in
                // this path.
                services.EnsureAmazonS3Client(configuration);

                break;
            case StorageConfiguration.StorageSdk.Minio:
                services.RegisterMinioClient(configuration);

                break;
            default:
                throw new InvalidOperationException("Storage client is not supported.");
        }

        // AddLogging only adds what is missing, so calling it after AddStorage as well is
        // harmless.
        services.AddLogging();
        return services;
    }

    /// <summary>
    /// Registers Null storage services for testing purposes.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection with registered null storage services.</returns>
    public static IServiceCollection AddNullStorage(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services, nameof(services));

        // Registers only unkeyed services; consumers asking for a secondary bucket key get
        // nothing.
        services.AddSingleton<IStorageClient, NullStorageClient>();
        services.AddSingleton<IPreSignedUrlGenerator, NullPreSignedUrlGenerator>();

        return services;
    }

    /// <summary>
    /// Registers MinIO storage services with the specified service collection.
    /// </summary>
    /// <param name="services">The service collection to register the MinIO services with.</param>
    /// <param name="configuration">The configuration containing the MinIO settings.</param>
    /// <returns>The service collection with the registered MinIO services.</returns>
    private static IServiceCollection AddMinioStorage(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services, nameof(services));
        var storageConfig = configuration
            .GetSection(_configurationSectionName)
            .Get<StorageConfiguration>()
            ?? throw new Exception("Storage configuration is not set.");

        services.RegisterMinio(configuration, storageConfig);

        return services;
    }

    /// <summary>
    /// Registers Minio specific services into the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <param name="storageConfig">The storage configuration.</param>
    private static void RegisterMinio(
        this IServiceCollection services,
        IConfiguration configuration,
        StorageConfiguration storageConfig)
    {
        // If a non-keyed IMinioClient already exists it is reused and the Minio section is not
        // read.
        services.RegisterMinioClient(configuration);
        // The primary bucket uses the Storage section's top-level bucket name and base path.
        var storageOptions = new MinioStorageOptions(storageConfig.BucketName, storageConfig.BaseStoragePath);
        services
            .AddSingleton(storageOptions)
            .AddSingleton<IStorageClient, MinioStorageClient>();

        var preSignedStorageOptions = new MinioPreSignedStorageOptions(
            storageConfig.BucketName,
            storageConfig.BaseStoragePath,
            storageConfig.PreSignedLinksExpirationInMinutes);
        services
            .AddSingleton(preSignedStorageOptions)
            .AddSingleton<IPreSignedUrlGenerator, MinioPreSignedUrlGenerator>();

        // Secondary buckets are added only as keyed services on top of the unkeyed primary bucket.
        if (storageConfig.SecondaryBuckets.Count > 0)
        {
            services.RegisterAdditionalMinioConfigurations(storageConfig.SecondaryBuckets);
        }
    }

    /// <summary>
    /// Registers additional MinIO configurations as keyed services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="additionalConfigurations">The additional configurations.</param>
    private static void RegisterAdditionalMinioConfigurations(
        this IServiceCollection services,
        IDictionary<string, StorageBucketConfiguration> additionalConfigurations)
    {
        // Each dictionary key becomes a service key; a key repeated through another registration
        // adds a second keyed entry and the last one wins on resolve.
        foreach (var (key, storageConfiguration) in additionalConfigurations)
        {
            // Register storage client as keyed service
            services.AddKeyedSingleton<IStorageClient, MinioStorageClient>(
                key,
                (sp, _) =>
                {
                    var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                    // Options are built inside the factory, so they exist only once the keyed
                    // client is first resolved.
                    var storageOptions = new MinioStorageOptions(
                        storageConfiguration.BucketName,
                        storageConfiguration.BaseStoragePath);

                    // All secondary buckets share the single unkeyed Minio client; only the bucket
                    // and path differ.
                    return new MinioStorageClient(loggerFactory.CreateLogger<MinioStorageClient>(), sp.GetRequiredService<global::Minio.IMinioClient>(), storageOptions);
                });

            // Register pre-signed URL generator as keyed service
            services.AddKeyedSingleton<IPreSignedUrlGenerator, MinioPreSignedUrlGenerator>(
                key,
                (sp, _) =>
                    {
                        var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                        // Unlike the S3 path, Minio links use the per-bucket expiration, 5 minutes
                        // unless configured.
                        var preSignedOptions = new MinioPreSignedStorageOptions(
                            storageConfiguration.BucketName,
                            storageConfiguration.BaseStoragePath,
                            storageConfiguration.PreSignedLinksExpirationInMinutes);

                        return new MinioPreSignedUrlGenerator(loggerFactory.CreateLogger<MinioPreSignedUrlGenerator>(), sp.GetRequiredService<global::Minio.IMinioClient>(), preSignedOptions);
                    });
        }
    }

    /// <summary>
    /// Registers S3 specific services into the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <param name="storageConfiguration">The storage configuration.</param>
    private static void RegisterS3(
        this IServiceCollection services,
        IConfiguration configuration,
        StorageConfiguration storageConfiguration)
    {
        // Must run before clients are resolved; it reuses an unkeyed IAmazonS3 already present.
        services.EnsureAmazonS3Client(configuration);

        // Register storage options
        var storageOptions = new S3StorageOptions(storageConfiguration.BucketName, storageConfiguration.BaseStoragePath, (ushort)100);
        services
            .AddSingleton(storageOptions)
            .AddSingleton<IStorageClient, S3StorageClient>();
        // S3 links always use 30 minutes; PreSignedLinksExpirationInMinutes from configuration is
        // not used on this path.
        var maxPresignedUrlExpirationInMinutes = 30;
        var preSignedUrlGeneratorOptions = new S3PreSignedUrlGeneratorOptions(
            storageConfiguration.BucketName,
            storageConfiguration.BaseStoragePath,
            maxPresignedUrlExpirationInMinutes);
        services
            .AddSingleton(preSignedUrlGeneratorOptions)
            .AddSingleton<IPreSignedUrlGenerator, S3PreSignedUrlGenerator>();

        if (storageConfiguration.SecondaryBuckets.Count > 0)
        {
            services.RegisterAdditionalS3Configurations(storageConfiguration.SecondaryBuckets);
        }
    }

    /// <summary>
    /// Ensures the Amazon S3 client is registered in the service collection.
    /// If not registered, attempts to load credentials from configuration and register with AwsServicesRegistration.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    private static void EnsureAmazonS3Client(this IServiceCollection services, IConfiguration configuration)
    {
        // A caller's own unkeyed IAmazonS3 wins, and then the AWS:Credentials section is not read.
        if (services.Any(sd => sd.ServiceType == typeof(IAmazonS3) && !sd.IsKeyedService))
        {
            return;
        }

        // Try to get credentials from configuration
        var awsCredentials = configuration
            .GetSection("AWS:Credentials")
            .Get<AwsCredentialsConfiguration>();

        AWSCredentials? credentials = null;
        // Both keys must be non-blank; otherwise credentials stay null and the SDK's default
        // credential chain is used.
        if (awsCredentials != null
            && !string.IsNullOrWhiteSpace(awsCredentials.AccessKey)
            && !string.IsNullOrWhiteSpace(awsCredentials.SecretKey))
        {
            // A non-blank session token selects temporary credentials; blank falls back to basic
            // key and secret.
            credentials = string.IsNullOrWhiteSpace(awsCredentials.SessionToken)
                ? new BasicAWSCredentials(awsCredentials.AccessKey, awsCredentials.SecretKey)
                : new SessionAWSCredentials(awsCredentials.AccessKey, awsCredentials.SecretKey, awsCredentials.SessionToken);
        }

        // Register AWS S3 client
        AwsServicesRegistration.AddS3(services, configuration, credentials);
    }

    /// <summary>
    /// Registers additional S3 configurations as keyed services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="additionalConfigurations">The additional configurations.</param>
    private static void RegisterAdditionalS3Configurations(
        this IServiceCollection services,
        IDictionary<string, StorageBucketConfiguration> additionalConfigurations)
    {
        foreach (var (key, storageConfiguration) in additionalConfigurations)
        {
            // Register storage client as keyed service
            services.AddKeyedSingleton<IStorageClient, S3StorageClient>(
                key,
                (sp, _) =>
                {
                    // Resolved lazily per key; each secondary bucket shares the unkeyed IAmazonS3
                    // client.
                    var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                    var storageOptions = new S3StorageOptions(
                        storageConfiguration.BucketName,
                        storageConfiguration.BaseStoragePath,
                        (ushort)100);

                    return new S3StorageClient(loggerFactory.CreateLogger<S3StorageClient>(), sp.GetRequiredService<IAmazonS3>(), storageOptions);
                });

            // Register pre-signed URL generator as keyed service
            services.AddKeyedSingleton<IPreSignedUrlGenerator, S3PreSignedUrlGenerator>(
                key,
                (sp, _) =>
                {
                    var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                    // Fixed at 30 minutes like the primary bucket; the per-bucket expiration
                    // setting is not applied for S3.
                    var maxPresignedUrlExpirationInMinutes = 30;
                    var preSignedUrlGeneratorOptions = new S3PreSignedUrlGeneratorOptions(
                        storageConfiguration.BucketName,
                        storageConfiguration.BaseStoragePath,
                        maxPresignedUrlExpirationInMinutes);

                    return new S3PreSignedUrlGenerator(loggerFactory.CreateLogger<S3PreSignedUrlGenerator>(), sp.GetRequiredService<IAmazonS3>(), preSignedUrlGeneratorOptions);
                });
        }
    }
}

using Amazon;
using Amazon.Extensions.NETCore.Setup;
using Amazon.Runtime;
using Amazon.S3;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;

namespace DormeVia.Storage.Registration;

/// <summary>
/// Provides extension methods for registering AWS-related services such as S3 and Aws into the application's dependency
/// injection container.
/// </summary>
public static class AwsServicesRegistration
{
    /// <summary>
    /// Registers Aws services using AWSOptions from the IConfiguration object
    /// inside an AWSOptions object. The AWSOptions values will be loaded from
    /// the AWS section of an IConfiguration object.
    /// </summary>
    /// <param name="builder">
    /// Host application builder.
    /// </param>
    /// <param name="awsCredentials">
    /// credentials used to create Aws Service client.
    /// Default Aws credentials are used if none provided.
    /// </param>
    /// <returns>Returns reference of host application builder.</returns>
    public static IHostApplicationBuilder AddS3(this IHostApplicationBuilder builder, AWSCredentials? awsCredentials = default)
    {
        // The host overload only unwraps the builder; all registration happens in the service
        // collection overload below.
        ArgumentNullException.ThrowIfNull(builder, nameof(builder));
        AddS3(builder.Services, builder.Configuration, awsCredentials);

        return builder;
    }

    /// <summary>
    /// Registers Aws services using AWSOptions from the IConfiguration object
    /// inside an AWSOptions object. The AWSOptions values will be loaded from
    /// the AWS section of an IConfiguration object.
    /// </summary>
    /// <param name="services">
    /// Services collection to register Aws Service client.
    /// </param>
    /// <param name="configuration"> Project configuration. </param>
    /// <param name="awsCredentials">
    /// credentials used to create Aws Service client.
    /// Default Aws credentials will be used if credentials are not supplied.
    /// </param>
    /// <param name="region">
    /// Default is from configuration, uses this region to create Aws Service client.
    /// </param>
    /// <returns>Service collection.</returns>
    public static IServiceCollection AddS3(
        this IServiceCollection services,
        IConfiguration configuration,
        AWSCredentials? awsCredentials = default,
        RegionEndpoint? region = default)
    {
        ArgumentNullException.ThrowIfNull(services, nameof(services));
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

        // Set before reading options so the SDK initializes its collection properties to empty
        // rather than null.
        AWSConfigs.InitializeCollections = true;
        // Options come from the AWS section; credentials and region found there are overridden
        // only by the checks below.
        var awsOptions = configuration.GetAWSOptions();

        if (awsCredentials is not null)
        {
            awsOptions.Credentials = awsCredentials;
        }

        // A region argument wins over the configured region, with or without credentials.
        if (region is not null)
        {
            awsOptions.Region = region;
        }

        // One shared S3 client for the whole container, so the singleton clients that depend on it
        // never outlive it.
        services.AddAWSService<IAmazonS3>(awsOptions, lifetime: ServiceLifetime.Singleton);


        // Calling this more than once adds to the same OpenTelemetry setup rather than creating a
        // second one.
        services.AddOpenTelemetry()
            .WithTracing(tracing => tracing.AddAWSInstrumentation())
            .WithMetrics(metrics => metrics.AddAWSInstrumentation());

        return services;
    }
}

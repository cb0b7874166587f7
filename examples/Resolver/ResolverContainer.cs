/*
 * Builds one Autofac container per scan: the uv and pip registrar modules, the infrastructure
 * types they run on, fixed instances for the logger, scan arguments, project context and
 * cancellation, and a MediatR mediator. Only the execution environment collector and the scan file
 * store are registered as shared instances; the other types use Autofac's default of a new
 * instance per resolve.
 */
using System.IO.Abstractions;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using Peldera.SourceResolver.Pip;
using Peldera.SourceResolver.Uv;
using RestSharp;

/// <summary>
/// The host's part: the registrar modules and the infrastructure classes they run on, for one scan.
/// </summary>
public static class ResolverContainer
{
    /// <summary>
    /// The caller owns the returned container and must dispose it; scanArguments and temporaryFiles
    /// go into fixed instances, so every resolve in this container sees the same scan.
    /// </summary>
    public static IContainer Build(ScanArguments scanArguments, IExtendedLogger logger, string temporaryFiles)
    {
        var builder = new ContainerBuilder();
        // Modules come first; Autofac takes the last registration of a service as its default, so
        // any service below that a module also registers resolves to the registration made here.
        builder.RegisterModule<UvRegistrarModule>();
        builder.RegisterModule<PipRegistrarModule>();
        builder.RegisterInstance(logger);
        builder.RegisterType<FileSystem>().As<IFileSystem>();
        builder.RegisterType<LocalCommandExecutor>().As<ICommandExecutor>();
        builder.RegisterType<EmbeddedResourceProvider>().As<IEmbeddedResourceProvider>();
        builder.RegisterType<OperatingSystemProvider>().As<IOperatingSystemProvider>();
        builder.RegisterType<FeatureFlagsProvider>().As<IFeatureFlagsProvider>();
        builder.RegisterType<ProxyBuilder>().As<IProxyBuilder>();
        builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>();
        builder.RegisterType<DependencyResolutionService>().As<IDependencyResolutionService>();
        // Shared and resolvable by its own type, so a caller reading Collected sees what was
        // recorded through the interface.
        builder.RegisterType<ExecutionEnvironmentCollector>().AsSelf().As<IExecutionEnvironmentCollector>().SingleInstance();
        builder.RegisterType<StoreScanFiles>().AsSelf().As<IStoreScanFiles>().SingleInstance();
        builder.RegisterInstance<IRestClient>(new RestClient());
        builder.RegisterInstance<IScanArgumentsProvider>(new ScanArgumentsProvider(scanArguments));
        builder.RegisterInstance<IProjectContextProvider>(new ProjectContextProvider(new ProjectContext(temporaryFiles, scanArguments)));
        builder.RegisterInstance<ICancellationTokenProvider>(new CancellationTokenProvider(CancellationToken.None));
        // The mediator looks up handlers through the lifetime scope that resolves it, so they come
        // from this container's registrations.
        builder.Register<IMediator>(c => new Mediator(new AutofacServiceProvider(c.Resolve<ILifetimeScope>())));
        return builder.Build();
    }
}

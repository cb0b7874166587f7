using System.IO.Abstractions;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using MediatR;
using Microsoft.Extensions.Logging.Abstractions;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using RestSharp;

namespace Tests;

/// <summary>
/// The container a host builds around the registrar modules (as examples/Resolver does), and the
/// scan it runs: every analyzer over a folder's files, then each file's named resolver.
/// </summary>
internal static class ResolverHost
{
    public static IContainer Build(ScanArguments scanArguments, params Autofac.Module[] modules)
    {
        var builder = new ContainerBuilder();
        foreach (var module in modules)
        {
            builder.RegisterModule(module);
        }

        builder.RegisterInstance<IExtendedLogger>(new ExtendedLogger(NullLogger<ExtendedLogger>.Instance));
        builder.RegisterType<FileSystem>().As<IFileSystem>();
        builder.RegisterType<LocalCommandExecutor>().As<ICommandExecutor>();
        builder.RegisterType<EmbeddedResourceProvider>().As<IEmbeddedResourceProvider>();
        builder.RegisterType<OperatingSystemProvider>().As<IOperatingSystemProvider>();
        builder.RegisterType<FeatureFlagsProvider>().As<IFeatureFlagsProvider>();
        builder.RegisterType<ProxyBuilder>().As<IProxyBuilder>();
        builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>();
        builder.RegisterType<DependencyResolutionService>().As<IDependencyResolutionService>();
        builder.RegisterType<ExecutionEnvironmentCollector>().AsSelf().As<IExecutionEnvironmentCollector>().SingleInstance();
        builder.RegisterType<StoreScanFiles>().AsSelf().As<IStoreScanFiles>().SingleInstance();
        builder.RegisterInstance<IRestClient>(new RestClient());
        builder.RegisterInstance<IScanArgumentsProvider>(new ScanArgumentsProvider(scanArguments));
        builder.RegisterInstance<IProjectContextProvider>(
            new ProjectContextProvider(new ProjectContext(Directory.CreateTempSubdirectory().FullName, scanArguments)));
        builder.RegisterInstance<ICancellationTokenProvider>(new CancellationTokenProvider(CancellationToken.None));
        builder.Register<IMediator>(c => new Mediator(new AutofacServiceProvider(c.Resolve<ILifetimeScope>())));
        return builder.Build();
    }

    /// <summary>
    /// The resolve options that the analyzers of the given kind chose, by file.
    /// </summary>
    public static async Task<Dictionary<string, ResolveOptions>> Analyze(IContainer container, string folder,
        bool quick = false)
    {
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f)).ToList();
        var chosen = new Dictionary<string, ResolveOptions>();
        foreach (var analyzer in container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>().Where(a => a.IsQuickAnalyzer == quick))
        {
            foreach (var (file, options) in (await analyzer.GenerateResolveOptions(files, folder)).FileResolveConfigurations)
            {
                chosen[file] = options;
            }
        }

        return chosen;
    }

    public static async Task<DependencyResolutionResult> Resolve(IContainer container, string folder, string file,
        bool quick = false)
    {
        var options = (await Analyze(container, folder, quick))[file];
        var resolver = container.ResolveNamed<IDependencyResolver>(options.DependencyResolver);
        return (await resolver.ResolveDependencies(folder, file, options)).Single();
    }

    /// <summary>
    /// A folder holding the given files (relative path, content).
    /// </summary>
    public static string Folder(params (string Path, string Content)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("manifests").FullName;
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), content);
        }

        return folder;
    }
}

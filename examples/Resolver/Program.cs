// Resolver example: Resolver DIR [--uv] [--partial] [--quick] [--env-info]. Builds the Autofac
// container the way a host does (ResolverContainer), runs every resolve options analyzer (only the
// quick ones with --quick) over the folder's files, then each file's named resolver, and prints per
// file the resolver, status, message and dependency tree. --env-info sends the uv execution environment
// info request through MediatR and prints what it collects.
using Autofac;
using MediatR;
using Microsoft.Extensions.Logging;
using Peldera.Logging;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Uv;

var folder = Path.GetFullPath(args[0]);
var scanArguments = new ScanArguments
{
    UseUvResolution = args.Contains("--uv"),
    ShouldResolvePartialResults = args.Contains("--partial"),
};
var temporaryFiles = Directory.CreateTempSubdirectory("resolver").FullName;
using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Warning));

await using var container = ResolverContainer.Build(scanArguments,
    new ExtendedLogger(loggerFactory.CreateLogger<ExtendedLogger>()), temporaryFiles);

if (args.Contains("--env-info"))
{
    await container.Resolve<IMediator>().Send(new UvExecutionEnvironmentInfoRequest(ExecutionEnvironment.Uv));
    foreach (var (environment, info) in container.Resolve<ExecutionEnvironmentCollector>().Collected)
    {
        Console.WriteLine($"{environment}: {info}");
    }
}

var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
    .Select(f => Path.GetRelativePath(folder, f)).ToList();
var quick = args.Contains("--quick");
foreach (var analyzer in container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>().Where(a => a.IsQuickAnalyzer == quick))
{
    var configuration = await analyzer.GenerateResolveOptions(files, folder);
    foreach (var (file, options) in configuration.FileResolveConfigurations.OrderBy(c => c.Key))
    {
        var resolver = container.ResolveNamed<IDependencyResolver>(options.DependencyResolver);
        foreach (var result in await resolver.ResolveDependencies(folder, file, options))
        {
            Console.WriteLine($"{file}: {options.DependencyResolver} {result.Status} {result.Message}");
            Print(result.Dependencies);
            foreach (var package in result.PotentialPrivatePackages)
            {
                Console.WriteLine($"  potential private package: {package.Name} {package.Version}");
            }
        }
    }
}

Directory.Delete(temporaryFiles, recursive: true);

// Prints each dependency below its parents, with its marks; top-level ones are those no other lists.
static void Print(IReadOnlyCollection<ResolvedDependencyV2> dependencies)
{
    var byId = dependencies.ToLookup(d => new ChildDependencyId(d.Id.Name, d.Id.Version));
    var children = dependencies.SelectMany(d => d.Children).ToHashSet();
    void PrintBranch(ResolvedDependencyV2 dependency, string indent)
    {
        var marks = new[]
        {
            dependency.IsDirectDependency ? "direct" : null, dependency.IsDevelopment ? "development" : null,
            dependency.IsTestDependency ? "test" : null, dependency.PotentialPrivate ? "potential private" : null,
            dependency.AdditionalData?.ResolvedUrl is { } url ? $"{dependency.ResolvingType} {url}" : null,
        }.Where(m => m != null);
        Console.WriteLine($"{indent}{dependency.Id.Name} {dependency.Id.Version} ({string.Join(", ", marks)})");
        // A package can stand twice (a required and a development pass); the child of the parent's kind is shown.
        foreach (var child in dependency.Children.Select(c => byId[c].OrderBy(d => d.IsDevelopment != dependency.IsDevelopment).First()))
        {
            PrintBranch(child, indent + "  ");
        }
    }

    foreach (var top in dependencies.Where(d => !children.Contains(new ChildDependencyId(d.Id.Name, d.Id.Version))))
    {
        PrintBranch(top, "  ");
    }
}

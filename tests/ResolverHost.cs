using Autofac;
using Microsoft.Extensions.Logging.Abstractions;
using Peldera.Logging;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Tests;

/// <summary>
/// The container examples/Resolver builds as a host, and the scan it runs: every analyzer over a
/// folder's files, then each file's named resolver.
/// </summary>
internal static class ResolverHost
{
    public static IContainer Build(ScanArguments scanArguments) =>
        ResolverContainer.Build(scanArguments, new ExtendedLogger(NullLogger<ExtendedLogger>.Instance),
            Directory.CreateTempSubdirectory().FullName);

    /// <summary>
    /// Each file the analyzers of the given kind chose, with the resolver they named for it.
    /// </summary>
    public static async Task<List<(string File, ResolveOptions Options)>> Analyze(IContainer container, string folder,
        bool quick = false)
    {
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f)).ToList();
        var chosen = new List<(string, ResolveOptions)>();
        foreach (var analyzer in container.Resolve<IEnumerable<IResolveOptionsAnalyzer>>().Where(a => a.IsQuickAnalyzer == quick))
        {
            chosen.AddRange((await analyzer.GenerateResolveOptions(files, folder)).FileResolveConfigurations
                .Select(c => (c.Key, c.Value)));
        }

        return chosen;
    }

    /// <summary>
    /// The file chosen for the named resolver, resolved by it.
    /// </summary>
    public static async Task<DependencyResolutionResult> Resolve(IContainer container, string folder, string file,
        string resolver, bool quick = false)
    {
        var options = (await Analyze(container, folder, quick)).Single(c => c.File == file && c.Options.DependencyResolver == resolver).Options;
        return (await container.ResolveNamed<IDependencyResolver>(resolver).ResolveDependencies(folder, file, options)).Single();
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

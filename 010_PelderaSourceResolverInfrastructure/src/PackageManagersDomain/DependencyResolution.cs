using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

/// <summary>
/// Resolves one manifest file with the options an analyzer chose for it.
/// </summary>
public interface IDependencyResolver
{
    Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions);
}

/// <summary>
/// Picks, among a folder's files, the manifests a package manager resolves, and the resolver for each.
/// </summary>
public interface IResolveOptionsAnalyzer
{
    /// <summary>
    /// A quick analyzer routes manifests to resolvers that read the files without running the
    /// package manager.
    /// </summary>
    bool IsQuickAnalyzer { get; }

    Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory);
}

public interface IResolutionConfiguration
{
    ScanFilePattern SupportedFilePatterns { get; }
}

public interface IExecutionEnvironmentAnalyzer
{
    Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths,
        string baseDirectory);
}

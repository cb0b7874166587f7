/*
 * Resolves one pip requirements file and times the whole run under the "DependencyResolver" flow
 * for that file. Each call resets the shared dependency resolution service and labels it with the
 * file, Python and an Unknown status. It then hands the service to the resolution service
 * registered as RequirementsResolution. Pip presence is checked on every call; when the check
 * fails, the service receives null instead of the executor. The results are whatever that service
 * recorded, read back through EndDependencyResolution.
 */
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.DependencyResolution;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Pip;

/// <summary>
/// Resolves requirements files through the "RequirementsResolution" service, which is given no
/// executor when pip is missing.
/// </summary>
internal sealed class PipRequirementsDependencyResolver(
    IIndex<string, IPipResolutionService> resolutionServices,
    IDependencyResolutionService dependencyResolutionService,
    IPipCommandExecutor commandExecutor,
    IExecutionTimeCollector executionTimeCollector,
    IFileSystem fileSystem) : IDependencyResolver
{
    /// <summary>
    /// Looked up once at construction by the registered name, so every call on this instance uses
    /// the same service.
    /// </summary>
    private readonly IPipResolutionService _resolutionService = resolutionServices[nameof(RequirementsResolution)];

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        return executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(baseDirectory, relativeFilePath), "DependencyResolver", relativeFilePath, nameof(Pip));
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath)
    {
        // The reset comes first so this file's results start empty; EndDependencyResolution below
        // reads back everything recorded after this point.
        dependencyResolutionService.ResetDependencyResolution();
        dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Python);
        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unknown);

        var executor = await commandExecutor.IsInstalled() ? commandExecutor : null;
        // The manifest path is joined onto baseDirectory here, so the service receives a full path
        // while the status labels use the relative one.
        await _resolutionService.ResolveDependencies(dependencyResolutionService, executor, baseDirectory,
            fileSystem.Path.Combine(baseDirectory, relativeFilePath));

        // ToArray materialises the results before they are returned.
        return dependencyResolutionService.EndDependencyResolution().ToArray();
    }
}

/*
 * Resolves the dependencies of one uv-managed manifest through the resolution service registered
 * as "ProjectResolution", and measures how long the work takes. Each call first resets the
 * injected dependency-resolution service and records the file and module type. It then either
 * stops early or runs the resolution, and on every path returns what EndDependencyResolution
 * produces. Because the reset and the result both go through that one service, overlapping calls
 * on one instance would share its state.
 */
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.DependencyResolution;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Uv;

internal sealed class UvProjectDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IUvCommandExecutor _commandExecutor;
    private readonly IUvResolutionService _resolutionService;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;

    public UvProjectDependencyResolver(IIndex<string, IUvResolutionService> resolutionServices,
        IDependencyResolutionService dependencyResolutionService,
        IUvCommandExecutor commandExecutor,
        IExecutionTimeCollector executionTimeCollector,
        IFileSystem fileSystem)
    {
        // The index lookup happens at construction, so a missing "ProjectResolution" registration
        // fails when this resolver is built.
        _resolutionService = resolutionServices[nameof(ProjectResolution)];
        _dependencyResolutionService = dependencyResolutionService;
        _commandExecutor = commandExecutor;
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        // Times the whole resolution under the flow name "DependencyResolver", tagged with the
        // file path and "Uv".
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(resolveOptions, baseDirectory, relativeFilePath), "DependencyResolver", relativeFilePath,
            nameof(Uv));
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory,
        string relativeFilePath)
    {
        SetupDependencyResolutionService(relativeFilePath);

        // The options must be UvResolveOptions, or this cast throws. Files flagged not to be
        // resolved end with FileResolutionNotPerformed, and uv is never run for them.
        if (((UvResolveOptions)resolveOptions).FileShouldNotBeResolved)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FileResolutionNotPerformed);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }
        
        if (!await _commandExecutor.IsInstalled())
        {
            // Only a message is set here; the status stays Unknown from setup.
            _dependencyResolutionService.SetMessage("No Uv package manager is installed");
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        // The resolution service receives the absolute manifest path together with the base
        // directory.
        var absoluteFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

        await _resolutionService.ResolveDependencies(_dependencyResolutionService, _commandExecutor, baseDirectory, absoluteFilePath);

        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        // The reset comes first so state left on this shared service by an earlier file does not
        // leak into this result.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Uv);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unknown);
    }
}

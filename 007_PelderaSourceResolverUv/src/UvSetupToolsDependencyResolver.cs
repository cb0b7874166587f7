/*
 * Resolves setuptools manifests (pyproject.toml, setup.cfg, setup.py) through the resolution
 * service named "SetupToolsResolution", timing each manifest's run. Each call resets the injected
 * dependency-resolution service and records the file with status Unknown. A file flagged not to be
 * resolved, or any file when the scan asks for partial results, is marked Failed and ended without
 * running uv. Otherwise uv must be installed before the resolution service runs. Every path
 * returns the results of EndDependencyResolution.
 */
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.DependencyResolution;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Uv;

internal sealed class UvSetupToolsDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IUvCommandExecutor _commandExecutor;
    private readonly IUvResolutionService _resolutionService;
    /// <summary>
    /// The scan arguments object is fetched once in the constructor and reused for every call.
    /// </summary>
    private readonly IScanArguments _scanArguments;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;

    public UvSetupToolsDependencyResolver(IIndex<string, IUvResolutionService> resolutionServices,
        IDependencyResolutionService dependencyResolutionService,
        IUvCommandExecutor commandExecutor,
        IScanArgumentsProvider scanArguments,
        IExecutionTimeCollector executionTimeCollector,
        IFileSystem fileSystem)
    {
        // Looked up at construction, so a missing "SetupToolsResolution" registration fails when
        // this resolver is created.
        _resolutionService = resolutionServices[nameof(SetupToolsResolution)];
        _dependencyResolutionService = dependencyResolutionService;
        _commandExecutor = commandExecutor;
        _scanArguments = scanArguments.GetScanArguments();
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(resolveOptions, baseDirectory, relativeFilePath), "DependencyResolver", relativeFilePath,
            nameof(Uv));
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath)
    {
        SetupDependencyResolutionService(relativeFilePath);

        // The options must be UvResolveOptions, or the cast throws. When
        // ShouldResolvePartialResults is set, every setuptools file takes this branch, even if uv
        // is installed.
        if (((UvResolveOptions)resolveOptions).FileShouldNotBeResolved || _scanArguments.ShouldResolvePartialResults)
        {
            // Replaces the Unknown status from setup, so these files are reported as failed rather
            // than as not performed, unlike in the project resolver.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

            // Called with two explicit nulls, unlike the other exits, which use the parameterless
            // overload.
            return _dependencyResolutionService.EndDependencyResolution(null, null).ToArray();
        }
        
        // A missing uv executable ends with a message rather than a Failed status; the status
        // stays Unknown.
        if (!await _commandExecutor.IsInstalled())
        {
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
        // The reset comes first so a previous file's state on this service does not carry into
        // this result.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Uv);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unknown);
    }
}

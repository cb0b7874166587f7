using System.IO.Abstractions;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.DependencyResolution;

namespace Peldera.SourceResolver.Uv;

/// <summary>
/// Resolves setup-based projects with the "SetupToolsResolution" uv service.
/// </summary>
internal sealed class UvSetupToolsDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IUvCommandExecutor _commandExecutor;
    private readonly IUvResolutionService _resolutionService;
    private readonly IScanArguments _scanArguments;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;

    public UvSetupToolsDependencyResolver(
        IIndex<string, IUvResolutionService> resolutionServices,
        IDependencyResolutionService dependencyResolutionService,
        IUvCommandExecutor commandExecutor,
        IScanArgumentsProvider scanArguments,
        IExecutionTimeCollector executionTimeCollector,
        IFileSystem fileSystem)
    {
        _resolutionService = resolutionServices["SetupToolsResolution"];
        _dependencyResolutionService = dependencyResolutionService;
        _commandExecutor = commandExecutor;
        _scanArguments = scanArguments.GetScanArguments();
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath, ResolveOptions resolveOptions)
    {
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(resolveOptions, baseDirectory, relativeFilePath),
            "DependencyResolver",
            relativeFilePath,
            "Uv");
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath)
    {
        SetupDependencyResolutionService(relativeFilePath);

        // Ignored files and partial-result scans are never resolved; they end with the Failed
        // status and no dependencies.
        if (((UvResolveOptions)resolveOptions).FileShouldNotBeResolved || _scanArguments.ShouldResolvePartialResults)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

            return _dependencyResolutionService.EndDependencyResolution(null, null).ToArray();
        }
        
        // A missing uv executable ends with a message rather than a Failed status.
        if (!await _commandExecutor.IsInstalled())
        {
            _dependencyResolutionService.SetMessage("No Uv package manager is installed");
            return _dependencyResolutionService.EndDependencyResolution(null, null).ToArray();
        }

        var filePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        await _resolutionService.ResolveDependencies(_dependencyResolutionService, _commandExecutor, baseDirectory,
            filePath);

        return _dependencyResolutionService.EndDependencyResolution(null, null).ToArray();
    }

    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        // The service is reset first because one instance is reused for every file this resolver
        // handles.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Uv);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Uninitialized);
    }
}

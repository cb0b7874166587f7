/*
 * Resolves pip dependencies for one requirements file inside a new virtual environment under the
 * temporary files path, named by a fresh GUID. It installs the dependency-tree and graphviz
 * modules, then runs the eligible install strategies in ascending priority until one succeeds.
 * Next it generates a dependency graph and parses it together with the file's direct package names
 * and the potential private packages. Finally it adds resolved local wheels and sets the status.
 * Failures are reported through the resolution service rather than thrown, and the environment
 * folder wrapper is disposed at the end.
 */
using System.IO.Abstractions;

using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Parsers;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

using static System.String;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class RequirementsResolution: IPipResolutionService
{
    private readonly IEnumerable<IInstallPipDependenciesStrategy> _installPipDependenciesStrategies;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPipOutputGraphParser _outputGraphParser;
    private readonly IPipRequirementsParser _requirementsParser;
    private readonly CancellationTokenContext _cancellationToken;
    private readonly IScanArguments _scanArguments;
    private readonly IProxyBuilder _proxyBuilder;
    /// <summary>
    /// This is read from the project context once and used as the parent of every virtual
    /// environment.
    /// </summary>
    private readonly string? _temporaryFilesPath;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public RequirementsResolution(
        IEnumerable<IInstallPipDependenciesStrategy> installPipDependenciesStrategies,
        ICancellationTokenProvider cancellationTokenProvider,
        IOperatingSystemProvider operatingSystemProvider,
        IProjectContextProvider projectContextProvider,
        IPipRequirementsParser requirementsParser,
        IPipOutputGraphParser outputGraphParser,
        IProxyBuilder proxyBuilder,
        IExtendedLogger logger,
        IFileSystem fileSystem
    )
    {
        var projectContext = projectContextProvider.GetProjectContext();
        _temporaryFilesPath = projectContext.TemporaryFilesPath;
        _scanArguments = projectContext.ScanArguments;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        
        _installPipDependenciesStrategies = installPipDependenciesStrategies;
        _operatingSystemProvider = operatingSystemProvider;
        _outputGraphParser = outputGraphParser;
        _requirementsParser = requirementsParser;
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task ResolveDependencies(
        IDependencyResolutionService dependencyResolutionService,
        IPipCommandExecutor? commandExecutor,
        string baseDirectory,
        string manifestFilePath)
    {
        if (commandExecutor == null)
        {
            // A missing executor only sets a message and logs; no resolver status is set on this
            // path.
            dependencyResolutionService.SetMessage("No Pip package manager is installed");
            _logger.Error("No Pip package manager is installed");
            return;
        }

        var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies);
        // Only https_proxy is set. Without a proxy the map is null, and it is passed on to the
        // strategies with a null-forgiving operator.
        var proxyEnvVars = string.IsNullOrEmpty(proxy) ? null : new Dictionary<string, string> { { "https_proxy", proxy! } };
        // A fresh GUID per call gives each resolution its own environment directory.
        var venvName = GenerateVirtualEnvName;
        var venvPath = _fileSystem.Path.Combine(_temporaryFilesPath, venvName);
        var requirementsDir = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty);
        DisposableFolder? envFolder = null;

        try
        {
            await commandExecutor.CreateVirtualEnv(venvPath, requirementsDir);
            // The folder wrapper is created only after the environment exists. If creation throws,
            // envFolder stays null and nothing is disposed.
            envFolder = CreateEnvFolder(venvPath);
            var installationResult = await TryToInstallDependencies(proxyEnvVars, commandExecutor, manifestFilePath, baseDirectory, venvPath);
            // Graph resolution needs the installed environment, so it must follow the install
            // step.
            await ResolveGraphDependencies(dependencyResolutionService, installationResult, commandExecutor, manifestFilePath, baseDirectory, venvPath);
        }
        catch (PackageManagerException e)
        {
            e.Log(_logger);
            dependencyResolutionService.SetDependencyResolverStatus(e.Status);
            dependencyResolutionService.SetMessage($"Pip package manager failed - {e.Message}");
        }
        catch (Exception e)
        {
            _logger.Warning("RequirementsResolution failed.", e);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Error);
            dependencyResolutionService.SetMessage($"Pip package manager failed - {e.Message}");
        }
        finally
        {
            envFolder?.Dispose();
        }
    }

    private async Task<InstallationResultDto> TryToInstallDependencies(
        IDictionary<string, string>? proxyEnvVars,
        IPipCommandExecutor commandExecutor,
        string requirementsFilePath,
        string baseDirectory,
        string venvPath
        )
    {
        // These tool modules are installed before the requirements; failures propagate to
        // ResolveDependencies' catch blocks.
        await commandExecutor.InstallPipDependencyTreeModule(proxyEnvVars, venvPath, baseDirectory);
        await commandExecutor.InstallGraphvizModule(proxyEnvVars, venvPath, baseDirectory);
        // If no pip-specific arguments were supplied, the value stays null and is still handed to
        // the strategies.
        _scanArguments.AdditionalScanArguments.TryGetValue(
            DependencyType.Pip, out var pipAdditionalParameters);

        InstallationResultDto? installationResult = null;
        // Lower priority runs first. The loop stops at the first successful result and checks for
        // cancellation before each attempt.
        foreach (var strategy in _installPipDependenciesStrategies
                     .OrderBy(x => x.Priority)
                     .Where(strategy => strategy.CanInstall()))
        {
            _cancellationToken.ScanCombinedCancellationToken.ThrowIfCancellationRequested();
            installationResult = await strategy.TryInstall(venvPath, baseDirectory, requirementsFilePath, pipAdditionalParameters!, commandExecutor, proxyEnvVars!);
            if (installationResult.IsSuccess)
            {
                break;
            }
        }
        
        // Only the last attempted result is inspected. Example: the full install fails and partial
        // results are disabled, so the full install's exception is rethrown here.
        if (installationResult is { IsSuccess: false, Exception: not null })
        {
            throw installationResult.Exception;
        }

        return installationResult!;
    }

    private async Task ResolveGraphDependencies(
        IDependencyResolutionService dependencyResolutionService,
        InstallationResultDto installationResult,
        IPipCommandExecutor pipCommandExecutor,
        string requirementsFilePath,
        string baseDirectory,
        string venvPath
        )
    {   
        var graphCommandResult = await pipCommandExecutor.GenerateDependencyGraph(venvPath, baseDirectory);
        // The manifest is read again to get the direct package names as a set for the parser.
        var installFileContentPackages = (await GetPackageNames(requirementsFilePath)).ToHashSet();
        _outputGraphParser.Parse(dependencyResolutionService, installFileContentPackages, installationResult.PotentialPrivate, graphCommandResult.Output);
        // The partial flag from the winning strategy decides between PartiallyResolved and Ok. The
        // status is applied last, after all dependencies are added.
        var resolutionStatus = installationResult.IsPartialResult
            ? DependencyResolverStatus.PartiallyResolved
            : DependencyResolverStatus.Ok;
        dependencyResolutionService.AddPotentialPrivatePackage(installationResult.PotentialPrivate);
        foreach (var wheel in installationResult.ResolvedLocalWheels)
        {
            // Each local wheel becomes a direct production dependency with a new GUID. Its
            // ResolvedUrl is the requirement line it came from.
            dependencyResolutionService.AddDependency(new ResolvedDependencyV2(
                ResolvedDependencyId: Guid.NewGuid(),
                Name: wheel.Name,
                Version: wheel.Version,
                IsDirectDependency: true,
                IsDevelopment: false,
                ResolvingType: ResolvingModuleType.Local,
                IsProductionDependency: true,
                IsTransitiveDependency: false,
                new ResolvedDependencyAdditionalData { ResolvedUrl = wheel.OriginalUrl }));
        }

        dependencyResolutionService.SetDependencyResolverStatus(resolutionStatus);
    }
    
    private async Task<IEnumerable<string>> GetPackageNames(string requirementsFilePath)
    {
        var fileLines = await _fileSystem.File
            .ReadAllLinesAsync(requirementsFilePath, _cancellationToken.ScanCombinedCancellationToken);
        return _requirementsParser.ParsePackagesNames(fileLines);
    }

    private DisposableFolder CreateEnvFolder(string venvPath)
    {
        return new DisposableFolder(
            folderPath: venvPath,
            logger: _logger,
            operatingSystemProvider: _operatingSystemProvider,
            fileSystem: _fileSystem);
    }

    /// <summary>
    /// Every read of this property yields a new GUID.
    /// </summary>
    private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();
}

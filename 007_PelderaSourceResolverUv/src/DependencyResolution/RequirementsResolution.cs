/*
 * Resolves a requirements file by creating a throwaway virtual environment, installing into it
 * with the first eligible strategy that succeeds, and reading the installed tree back.
 * ResolveDependencies creates the environment, wraps its folder in a DisposableFolder disposed in
 * finally, then calls TryToInstallDependencies and ResolveTreeDependencies in that order. The
 * install result decides between Success and PartialSuccess and supplies packages flagged as
 * potentially private. Exceptions become a status and message on the resolution service instead of
 * propagating.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.Models;
using Peldera.SourceResolver.Uv.Parsers;

namespace Peldera.SourceResolver.Uv.DependencyResolution;

internal sealed class RequirementsResolution : IUvResolutionService
{
    private readonly CancellationTokenContext _cancellationToken;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Ordering and eligibility of these strategies are decided on each call in
    /// TryToInstallDependencies.
    /// </summary>
    private readonly IEnumerable<IInstallPipDependenciesStrategy> _installPipDependenciesStrategies;
    private readonly IFileSystem _fileSystem;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly IScanArguments _scanArguments;
    private readonly string _temporaryFilesPath;
    private readonly IUvOutputParserProvider _uvOutputParserProvider;

    public RequirementsResolution(
        IEnumerable<IInstallPipDependenciesStrategy> installPipDependenciesStrategies,
        ICancellationTokenProvider cancellationTokenProvider,
        IOperatingSystemProvider operatingSystemProvider,
        IProjectContextProvider projectContextProvider,
        IUvOutputParserProvider uvOutputParserProvider,
        IProxyBuilder proxyBuilder,
        IExtendedLogger logger, IFileSystem fileSystem)
    {
        var projectContext = projectContextProvider.GetProjectContext();
        _temporaryFilesPath = projectContext.TemporaryFilesPath;
        _scanArguments = projectContext.ScanArguments;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _installPipDependenciesStrategies = installPipDependenciesStrategies;
        _operatingSystemProvider = operatingSystemProvider;
        _uvOutputParserProvider = uvOutputParserProvider;
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService,
        IUvCommandExecutor commandExecutor, string baseDirectory, string manifestFilePath)
    {
        // Without an executor, only a message is set and logged, and no status is assigned.
        if (commandExecutor == null)
        {
            dependencyResolutionService.SetMessage("No Uv package manager is installed");
            _logger.Error("No Uv package manager is installed");
            return;
        }

        // A configured proxy reaches install commands as https_proxy. With no proxy, strategies
        // receive null instead of a dictionary.
        var globalProxy = _proxyBuilder.GetProxy(_scanArguments.Proxies);
        var proxyEnvVars =
            string.IsNullOrEmpty(globalProxy) ? null : new Dictionary<string, string> { { "https_proxy", globalProxy } };

        // A fresh GUID per call keeps repeated or concurrent resolutions from sharing an
        // environment folder.
        var virtualEnvName = GenerateVirtualEnvName;
        var venvPath = _fileSystem.Path.Combine(_temporaryFilesPath, virtualEnvName);
        var dependencyProjectRoot = _fileSystem.Path.Combine(baseDirectory,
            _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty);
        DisposableFolder? envFolder = null;
        try
        {
            await commandExecutor.CreateVirtualEnv(
                venvDirPath: venvPath,
                projectRoot: dependencyProjectRoot);

            // The folder is wrapped only after CreateVirtualEnv returns. If creation throws,
            // envFolder stays null and finally disposes nothing.
            envFolder = CreateEnvFolder(venvPath);

            var installationResult =
                await TryToInstallDependencies(proxyEnvVars, commandExecutor, manifestFilePath, baseDirectory,
                    venvPath);
            await ResolveTreeDependencies(dependencyResolutionService, installationResult, commandExecutor,
                manifestFilePath, baseDirectory, venvPath);
        }
        catch (PackageManagerException e)
        {
            e.Log(_logger);
            dependencyResolutionService.SetDependencyResolverStatus(e.Status);
            dependencyResolutionService.SetMessage("Uv package manager failed - " + e.Message);
        }
        catch (Exception e)
        {
            _logger.Warning("RequirementsResolution failed.", e);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FatalError);
            dependencyResolutionService.SetMessage("Uv package manager failed - " + e.Message);
        }
        finally
        {
            envFolder?.Dispose();
        }
    }

    private async Task<InstallationResultDto> TryToInstallDependencies(IDictionary<string, string>? proxyEnvVars,
        IUvCommandExecutor commandExecutor,
        string requirementsFilePath, string baseDirectory,
        string venvPath)
    {
        // A missing entry leaves pipAdditionalParameters null, and it is passed on as is.
        _scanArguments.AdditionalScanArguments.TryGetValue(
            Infrastructure.DependencyType.PipRequirementsFile,
            out var pipAdditionalParameters);
        Task<InstallationResultDto>? lastAttempt = null;
        // Strategies are sorted by ascending Priority, filtered by CanInstall and started lazily
        // one at a time. The predicate blocks on each task's Result before the next strategy
        // starts, and stops at the first success. Each attempt is stored in lastAttempt, so when
        // none succeeds the last one tried is used. For example, if the full install fails and the
        // one-by-one install succeeds, the one-by-one result is returned.
        var firstValid = await _installPipDependenciesStrategies
            .OrderBy(x => x.Priority)
            .Where(strategy => strategy.CanInstall())
            .ToAsyncEnumerable()
            .Select(async strategy =>
                await strategy.TryInstall(venvPath, baseDirectory, requirementsFilePath, pipAdditionalParameters!,
                    commandExecutor, proxyEnvVars!))
            .FirstOrDefaultAsync(installResult => (lastAttempt = installResult).Result.IsSuccess,
                _cancellationToken.ScanCombinedCancellationToken) ?? lastAttempt;

        // A failed final attempt that carries an exception is rethrown, so ResolveDependencies
        // maps it to a status. A failure without an exception is returned as is.
        if (firstValid?.Result is { IsSuccess: false } && firstValid.Result.Exception != null)
        {
            throw firstValid.Result.Exception;
        }

        return firstValid!.Result;
    }

    private async Task ResolveTreeDependencies(IDependencyResolutionService dependencyResolutionService,
        InstallationResultDto installationResult,
        IUvCommandExecutor uvCommandExecutor, string requirementsFilePath, string baseDirectory, string venvPath)
    {
        // The tree is read from the virtual environment with the base directory as project root,
        // not the manifest's folder.
        var commandResult = await uvCommandExecutor.GenerateDependencyTree(
            venvDirPath: venvPath,
            projectRoot: baseDirectory);

        var tableOutput = _uvOutputParserProvider.Parse(commandResult.Output);

        var packageResult = new DependencyServiceResolutionResult<IPythonTreeDependency>
        {
            IsPartialResult = false,
            Dependencies = tableOutput,
            ManifestFileRelativePath = requirementsFilePath
        };

        _uvOutputParserProvider.ResolveTreeDependencies(packageResult, dependencyResolutionService);

        // The install result, not the tree, decides partial status. Potentially private packages
        // are added before the status is set.
        var partialResultStatus = installationResult.IsPartialResult
            ? DependencyResolverStatus.PartialSuccess
            : DependencyResolverStatus.Success;
        dependencyResolutionService.AddPotentialPrivatePackage(installationResult.PotentialPrivate);
        dependencyResolutionService.SetDependencyResolverStatus(partialResultStatus);
    }

    private DisposableFolder CreateEnvFolder(string venvPath)
    {
        return new DisposableFolder(venvPath, _logger, _operatingSystemProvider, _fileSystem);
    }

    /// <summary>
    /// This is a property, so each read produces a new GUID.
    /// </summary>
    private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();
}

/*
 * Resolves a uv project by asking the executor for its native dependency tree in the manifest's
 * folder, then handing the parsed tree to the shared resolution service. No virtual environment is
 * created. No exception escapes: a PackageManagerException sets the status it carries, any other
 * exception sets FatalError, and both record a message.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.Models;
using Peldera.SourceResolver.Uv.Parsers;

namespace Peldera.SourceResolver.Uv.DependencyResolution;

internal sealed class ProjectResolution : IUvResolutionService
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IUvOutputParserProvider _uvOutputParserProvider;

    public ProjectResolution(IUvOutputParserProvider uvOutputParserProvider, IExtendedLogger logger,
        IFileSystem fileSystem)
    {
        _uvOutputParserProvider = uvOutputParserProvider;
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService,
        IUvCommandExecutor commandExecutor, string baseDirectory, string manifestFilePath)
    {
        // Without an executor, only a message is set and logged, and the resolver status is left
        // untouched.
        if (commandExecutor == null)
        {
            dependencyResolutionService.SetMessage("No Uv package manager is installed");
            _logger.Error("No Uv package manager is installed");
            return;
        }

        try
        {
            // For example, base '/repo' with manifest 'services/api/pyproject.toml' gives
            // '/repo/services/api'. A manifest with no directory part yields the base directory
            // itself.
            var projectRoot = _fileSystem.Path.Combine(baseDirectory,
                _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty);

            var commandResult = await commandExecutor.GenerateUvDependencyTree(
                baseDirectory: baseDirectory,
                dependencyProjectRoot: projectRoot);

            PopulateDependencyResolution(
                dependencyResolutionService,
                commandResult.Output,
                manifestFilePath);
        }
        catch (PackageManagerException e)
        {
            e.Log(_logger);
            dependencyResolutionService.SetDependencyResolverStatus(e.Status);
            dependencyResolutionService.SetMessage("Uv package manager failed - " + e.Message);
        }
        catch (Exception e)
        {
            _logger.Warning("ProjectResolution failed.", e);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FatalError);
            dependencyResolutionService.SetMessage("Uv package manager failed - " + e.Message);
        }
    }

    private void PopulateDependencyResolution(IDependencyResolutionService dependencyResolutionService,
        string dependenciesOutput, string manifestFilePath)
    {
        var nativeTree = _uvOutputParserProvider.ParseNativeProjectTree(dependenciesOutput);
        // Cast throws InvalidCastException if a parsed node does not implement
        // IPythonTreeDependency, and the general catch turns that into FatalError.
        var requirements = nativeTree.Cast<IPythonTreeDependency>().ToList();
        var packageResult = new DependencyServiceResolutionResult<IPythonTreeDependency>
        {
            IsPartialResult = false,
            Dependencies = requirements,
            ManifestFileRelativePath = manifestFilePath
        };

        _uvOutputParserProvider.ResolveTreeDependencies(packageResult, dependencyResolutionService);
        // Success is set only after the service has taken the tree, so a throw while resolving
        // leaves the status to the catch blocks.
        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
    }
}

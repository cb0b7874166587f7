/*
 * Resolves a setuptools project's Python dependencies with uv in a throwaway virtual environment
 * named by a new GUID under the temporary-files path. It installs the project, reads the project
 * name from the install's error stream, builds a dependency tree, and reads package metadata for
 * the optional extras and the declared requirements. The first tree is reported as production
 * dependencies. If extras exist, it reinstalls with them and builds a second tree. Blocks already
 * in the first tree are dropped, and the rest is reported as development dependencies. Any
 * exception raised inside the main block becomes a resolver status and message, and the venv
 * folder is disposed on every exit from that block.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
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

internal sealed class SetupToolsResolution : IUvResolutionService
{
    private readonly IUvOutputParserProvider _uvOutputParserProvider;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly string _temporaryFilesPath;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public SetupToolsResolution(
        IUvOutputParserProvider uvOutputParserProvider,
        IOperatingSystemProvider operatingSystemProvider,
        IProjectContextProvider projectContextProvider,
        IProxyBuilder proxyBuilder,
        IExtendedLogger logger,
        IFileSystem fileSystem)
    {
        var projectContext = projectContextProvider.GetProjectContext();

        _temporaryFilesPath = projectContext.TemporaryFilesPath;
        _scanArguments = projectContext.ScanArguments;
        _uvOutputParserProvider = uvOutputParserProvider;
        _operatingSystemProvider = operatingSystemProvider;
        _proxyBuilder = proxyBuilder;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService,
        IUvCommandExecutor commandExecutor,
        string baseDirectory, string manifestFilePath)
    {
        // A missing executor only sets a message and logs. No resolver status is set.
        if (commandExecutor == null)
        {
            dependencyResolutionService.SetMessage("No Uv package manager is installed");
            _logger.Error("No Uv package manager is installed");
            return;
        }

        var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies);

        Dictionary<string, string> proxyEnvVars = null;
        // The proxy is passed only through the https_proxy variable, and the dictionary stays null
        // when no proxy is configured.
        if (!string.IsNullOrEmpty(proxy))
        {
            proxyEnvVars = new Dictionary<string, string> { ["https_proxy"] = proxy };
        }

        // GenerateVirtualEnvName yields a new GUID on each read, so every call gets a fresh venv
        // folder.
        var venvPath = _fileSystem.Path.Combine(_temporaryFilesPath, GenerateVirtualEnvName);
        var workingFolder = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty);
        // This runs outside the try, so a failure here reaches the caller and no folder cleanup is
        // registered yet.
        await commandExecutor.CreateVirtualEnv(venvPath, workingFolder);

        // The manifest's folder as joined to the base directory above, so a manifest given
        // relative to the base resolves against it, not against the current directory.
        var manifestPath = workingFolder;

        // With baseDirectory /src and manifest pkg/setup.py, workingFolder is /src/pkg and the
        // result is ./pkg. A manifest in the base itself gives a relative path of ".", which stays
        // ".".
        var manifestDirectoryRelativePath = manifestPath != "."
            ? _fileSystem.Path.GetRelativePath(baseDirectory, manifestPath) : ".";
        manifestDirectoryRelativePath = manifestDirectoryRelativePath != "." ? $".{_fileSystem.Path.DirectorySeparatorChar}{_fileSystem.Path.GetRelativePath(baseDirectory, manifestPath)}" : ".";

        DisposableFolder envFolder = null;
        try
        {
            envFolder = CreateEnvFolder(venvPath);
            // If no Pip entry exists, the parameters stay null.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out string pipAdditionalParameters);

            var requiredDependenciesOutput =
                await InstallDependencies(proxyEnvVars, commandExecutor, pipAdditionalParameters,
                    baseDirectory, manifestDirectoryRelativePath, venvPath);

            // The project name is parsed from the Error stream of the install result, not from
            // Output.
            var projectName = GetProjectNameUv(requiredDependenciesOutput.Error);
            var dependenciesRetrieved =
                await commandExecutor.GenerateDependencyTree(venvPath, baseDirectory, projectName);

            // Metadata failures are swallowed inside GetProjectMetadata, giving no extras and no
            // direct requirements.
            var (optionalScopes, projectRequirements) =
                await GetProjectMetadata(proxyEnvVars, commandExecutor, baseDirectory, projectName, venvPath);

            PopulateDependencyResolution(
                dependencyResolutionService,
                projectRequirements,
                dependenciesRetrieved.Output,
                manifestFilePath,
                false);


            // Without extras, only the production tree is reported, and the finally block still
            // disposes the venv.
            if (string.IsNullOrEmpty(optionalScopes))
            {
                return;
            }

            var installOptionsWithScopes =
                GetInstallOptionsWithScopes(manifestDirectoryRelativePath, optionalScopes);

            await InstallDependencies(proxyEnvVars, commandExecutor, pipAdditionalParameters,
                    baseDirectory, installOptionsWithScopes, venvPath);

            var devDependenciesRetrieved =
                await commandExecutor.GenerateDependencyTree(venvPath, baseDirectory, projectName);

            // The second tree contains the production packages too, so its blocks that also appear
            // in the first tree are removed.
            var devDependenciesCleaned =
                CleanDependencies(dependenciesRetrieved.Output, devDependenciesRetrieved.Output);

            PopulateDependencyResolution(
                dependencyResolutionService,
                projectRequirements,
                devDependenciesCleaned,
                manifestFilePath,
                true);
        }
        catch (PackageManagerException ex)
        {
            ex.Log(_logger);
            dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
            dependencyResolutionService.SetMessage("Uv package manager failed - " + ex.Message);
        }
        catch (Exception ex)
        {
            _logger.Warning("SetupToolsResolution failed.", ex);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.GeneralError);
            dependencyResolutionService.SetMessage("Uv package manager failed - " + ex.Message);
        }
        finally
        {
#pragma warning disable CA1849
            // Disposal runs after both early returns and both catch blocks.
            envFolder?.Dispose();
#pragma warning restore CA1849
        }
    }

    private string GetInstallOptionsWithScopes(string manifestDirectoryRelativePath, string optionalScopes)
    {
        // Single quotes are stripped so that only the quoting chosen below wraps the scope list.
        optionalScopes = optionalScopes.Replace("\'", string.Empty);

        if (_scanArguments.ShouldResolvePartialResults)
        {
            // With partial results, the scope list is wrapped in single quotes. Otherwise Windows
            // gets plain double quotes and other systems get backslash-escaped double quotes.
            optionalScopes = "'" + optionalScopes + "'";
        }
        else
        {
            optionalScopes = _operatingSystemProvider.IsWindows()
                ? "\"" + optionalScopes + "\""
                : "\\\"" + optionalScopes + "\\\"";
        }

        // The quoted scopes follow the folder after a separator, e.g. ./pkg/'dev'. At the root
        // they follow the dot directly, e.g. .'dev'.
        return manifestDirectoryRelativePath != "."
            ? $"{manifestDirectoryRelativePath}{_fileSystem.Path.DirectorySeparatorChar}{optionalScopes}"
            : "." + optionalScopes;
    }

    private static async Task<CommandResult> InstallDependencies(
        IDictionary<string, string> proxyEnvVars,
        IUvCommandExecutor commandExecutor,
        string pipAdditionalParameters,
        string workingFolder,
        string options,
        string venvPath)
    {
        return await commandExecutor.InstallUsingSetupTools(
            proxyEnvVars,
            pipAdditionalParameters,
            workingFolder,
            options, venvPath);
    }

    private async Task<(string, IReadOnlySet<SetupToolsRequirement>)> GetProjectMetadata(
        IDictionary<string, string> proxyEnvVars,
        IUvCommandExecutor commandExecutor,
        string workingFolder,
        string projectName,
        string venvPath)
    {
        // Only the first Provides-Extra line is read, with everything after "Provides-Extra: " to
        // the end of that line.
        const string EXTRA_REGEX_PATTERN = "Provides-Extra:\\s(?<projectScopes>.*)";
        const string GROUPS_NAME = "projectScopes";

        try
        {
            var metadataResult = await commandExecutor.GetProjectMetadataFromSetupTools(proxyEnvVars, workingFolder, projectName, venvPath);

            if (metadataResult.Success)
            {
                var match = Regex.Match(metadataResult.Output, EXTRA_REGEX_PATTERN);
                var optionalScopes = match.Success
                    ? match.Groups[GROUPS_NAME].Value.Trim()
                    : string.Empty;

                // A literal None means no extras, so the caller skips the development pass.
                if (optionalScopes.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                {
                    optionalScopes = string.Empty;
                }

                return (optionalScopes, ParseProjectRequirements(metadataResult));
            }

            _logger.Warning("Failed to get project metadata. Output error: " + metadataResult.Error);
        }
        catch (Exception ex)
        {
            _logger.Warning("Exception occurred getting project metadata.", ex);
        }

        // Both failure paths fall through here to no extras and an empty requirement set.
        return new ValueTuple<string, IReadOnlySet<SetupToolsRequirement>>(string.Empty, new HashSet<SetupToolsRequirement>());
    }

    private static IReadOnlySet<SetupToolsRequirement> ParseProjectRequirements(CommandResult result)
    {
        var projectRequirements = new HashSet<SetupToolsRequirement>();
        // Only the first Requires-Dist line is used.
        var match = Regex.Match(result.Output, "Requires-Dist:\\s(?<projectRequirements>.*)");

        var projectRequirementsLine = match.Success
            ? match.Groups["projectRequirements"].Value.Trim()
            : string.Empty;

        if (string.IsNullOrEmpty(projectRequirementsLine) ||
            projectRequirementsLine.Equals("None", StringComparison.InvariantCultureIgnoreCase))
        {
            return projectRequirements;
        }

        // Brackets and quotes are removed, so a list-style line such as ['a', 'b; extra == "dev"']
        // becomes a, b; extra == dev before splitting on commas.
        projectRequirementsLine = Regex.Replace(projectRequirementsLine, @"[\[\]\""']", string.Empty);

        foreach (var req in projectRequirementsLine.Split(','))
        {
            var reqMetadata = req.Trim().Split(' ');
            // Any entry containing the text extra anywhere is treated as a development
            // requirement.
            var dev = req.Contains("extra");

            if (reqMetadata.Length > 0)
            {
                // Only the first space-separated token is kept, e.g. requests from requests >=2.
                projectRequirements.Add(new SetupToolsRequirement(reqMetadata.First(), dev));
            }
        }

        return projectRequirements;
    }

    private void PopulateDependencyResolution(
        IDependencyResolutionService dependencyResolutionService,
        IReadOnlySet<SetupToolsRequirement> requirements,
        string dependenciesOutput,
        string manifestFilePath,
        bool isDevelopment)
    {
        var resolvedDependencies = _uvOutputParserProvider.Parse(dependenciesOutput)
            .Cast<IPythonTreeDependency>().ToList();

        if (isDevelopment)
        {
            // Flags are set before the result is built, so the direct-dependency check below sees
            // them.
            MarkDependenciesAsDev(resolvedDependencies);
        }

        var dependencies = new DependencyServiceResolutionResult<IPythonTreeDependency>
        {
            IsPartialResult = false,
            Dependencies = resolvedDependencies,
            ManifestFileRelativePath = manifestFilePath
        };

        _uvOutputParserProvider.ResolveTreeDependencies(dependencies, dependencyResolutionService);

        // This runs for each pass, so a successful development pass sets Success again.
        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);

        // A dependency is direct when the requirement set contains a requirement built from its
        // name and its development flag. A production-tree dependency therefore only matches a
        // requirement not marked as extra.
        dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency =>
            requirements.Contains(new SetupToolsRequirement(
                resolvedDependency.Id.Name, resolvedDependency.IsDevelopment)));
    }

    private DisposableFolder CreateEnvFolder(string venvPath)
    {
        return new DisposableFolder(venvPath, _logger, _operatingSystemProvider, _fileSystem);
    }

    private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();


    private static readonly Regex UvProjectNameRegex =
        new(@"(Building|Built|\+)\s*([^|\s|=]*).*file",
            RegexOptions.Compiled);

    private string GetProjectNameUv(string output)
    {
        var match = UvProjectNameRegex.Match(output);

        // A path-like token is cut to its file name without extension. With no match, the project
        // name is empty.
        return match.Success
            ? _fileSystem.Path.GetFileNameWithoutExtension(match.Groups[2].Value.Trim())
            : string.Empty;
    }


    private static string CleanDependencies(string simpleOutput, string devOutput)
    {
        // Each block runs lazily up to a newline followed by a word character, or to the end, so
        // indented child lines stay with their top-level entry.
        var separatorRegex = new Regex($"(.|{Environment.NewLine})+?(?={Environment.NewLine}\\w|\\Z)");

        var simpleOutputRegexMatches = separatorRegex.Matches(simpleOutput);
        var devOutputRegexMatches = separatorRegex.Matches(devOutput);

        foreach (Match d in devOutputRegexMatches)
        {
            // A development block is removed only when its trimmed text equals a production
            // block's. Blank blocks are never removed.
            var valueToRemove = simpleOutputRegexMatches.FirstOrDefault(p => p.Value.Trim() == d.Value.Trim());
            if (valueToRemove == null || string.IsNullOrEmpty(d.Value.Trim()))
            {
                continue;
            }

            // Replace removes every occurrence of that block's text in the development output.
            devOutput = devOutput.Replace(d.Value, string.Empty);
        }

        return devOutput;
    }

    private static void MarkDependenciesAsDev(IEnumerable<IPythonTreeDependency> resolvedDependencies)
    {
        foreach (var d in resolvedDependencies)
        {
            d.IsDevelopment = true;
        }
    }
}

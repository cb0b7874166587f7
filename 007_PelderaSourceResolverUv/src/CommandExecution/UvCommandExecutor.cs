/*
 * Runs uv commands through the injected ICommandExecutor to prepare a Python virtual environment,
 * install a project's dependencies into it and read back its dependency tree. Methods that take a
 * venv path prefix their command with that venv's activate script, using a Windows or Unix form
 * chosen by IOperatingSystemProvider. Install methods share
 * CheckPythonVersionSupportOnCommandResult, which turns a non-zero exit into an exception and uses
 * a regex over stderr and stdout to tell Python-version mismatches from other failures. Tree
 * methods throw BuildDependenciesHierarchyException on a non-zero exit and otherwise return the
 * raw result for parsing elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Uv.CommandExecution;

internal sealed class UvCommandExecutor : IUvCommandExecutor
{
    private const string VersionCommand = "uv --version";
    /// <summary>
    /// {0} is the Python version, which CreateVirtualEnv fixes at 3.13, and {1} is the venv name.
    /// </summary>
    private const string CreateVirtualEnvCommand = "uv venv --python {0} {1}";
    /// <summary>
    /// {0} receives the dependency's value and {1} its key, so the value comes first on the command
    /// line.
    /// </summary>
    private const string InstallPipCommand = "uv pip install {0} {1} --no-cache-dir";
    private const string InstallPipSetupToolsCommand = "uv pip install {0} --no-cache-dir";
    private const string InstallPipRequirementsFileCommand = "uv pip install -r {0} --no-cache-dir";
    private const string InstallPipMetadataModuleCommand = "uv pip install importlib_metadata --no-cache-dir";
    private const string UninstallPipMetadataModuleCommand = "uv pip uninstall importlib_metadata zipp";
    /// <summary>
    /// {0} is the sanitized project directory; --all-groups includes every dependency group, and
    /// --no-dedupe repeats shared subtrees instead of collapsing them.
    /// </summary>
    private const string GetUvDependenciesTreeFileCommand = "uv tree --directory {0} --all-groups --no-dedupe";
    /// <summary>
    /// Pruning setuptools, pip and wheel keeps packaging tools out of the reported tree.
    /// </summary>
    private const string GetPipDependenciesTreeCommand = "uv pip tree --no-dedupe --prune setuptools --prune pip --prune wheel"; 
    private const string PythonExecutable = "python";

    private const string Language = "Python";
    private const string PackageManager = "Uv";

    /// <summary>
    /// Used by every command here except GetExecutionEnvironmentInfo, which runs in the environment
    /// the caller supplies.
    /// </summary>
    private static readonly ExecutionEnvironment UvExecutionEnvironment = ExecutionEnvironment.Uv;

    private static readonly string MatchErrorManifestRequireDifferentPython = @"(?:ERROR: Could not find a version that satisfies the requirement python)";
    private static readonly string MatchErrorPackageRequireDifferentPython = @"(?:ERROR: Ignored the following versions that require a different python version)";
    private static readonly string MatchSetupToolsErrorManifestRequireDifferentPython = @"(?:ERROR: Package (?:.*) requires a different Python)";

    /// <summary>
    /// None of the three alternatives is anchored, so a match anywhere in the text counts.
    /// </summary>
    private static readonly Regex PythonVersionNotSupportedRegex =
        new Regex($"{MatchErrorManifestRequireDifferentPython}|{MatchErrorPackageRequireDifferentPython}|{MatchSetupToolsErrorManifestRequireDifferentPython}",
            RegexOptions.Compiled);

    // example: uv 0.6.7 (8eec5c071 2025-02-23)
    // example: uv 0.7.12 (Homebrew 2025-06-11 aarch64-apple-darwin)
    private static readonly Regex ParseUvVersionRegex = new Regex(@"^uv\s(?<version>\S+)", RegexOptions.Compiled);

    // PEP 508 distribution name
    private static readonly Regex PackageNameRegex =
        new Regex(@"^(?:[A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9._-]*[A-Za-z0-9])$", RegexOptions.Compiled);

    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IEmbeddedResourceProvider _embeddedResourceProvider;
    private readonly IFileSystem _fileSystem;

    public UvCommandExecutor(
        IOperatingSystemProvider operatingSystemProvider,
        ICommandExecutor commandExecutor,
        IExtendedLogger logger,
        IEmbeddedResourceProvider embeddedResourceProvider,
        IFileSystem fileSystem)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _commandExecutor = commandExecutor;
        _logger = logger;
        _embeddedResourceProvider = embeddedResourceProvider;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// A failed version command yields an empty version string rather than an exception.
    /// ParseUvVersionRegex captures up to the first whitespace, so only the version token is kept.
    /// The language info is always reported as 3.13.
    /// </summary>
    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment? executionEnvironment)
    {
        var versionOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, VersionCommand);
        var versionInfo = versionOutput == null ? string.Empty : ToolVersionParser.ParseToolVersion(_logger, PackageManager, versionOutput, ParseUvVersionRegex);

        return ExecutionEnvironmentInfo.Empty
            .WithPackageManagerInfo(PackageManager, versionInfo)
            .WithLanguageInfo(Language, string.Empty, "3.13", string.Empty, "3.13");
    }

    /// <summary>
    /// Only the command's success decides the answer; its output is not parsed.
    /// </summary>
    public async Task<bool> IsInstalled()
    {
        var versionOutput = await GetToolVersionOutput(UvExecutionEnvironment, PackageManager, VersionCommand);
        return versionOutput != null;
    }

    /// <summary>
    /// A non-zero exit throws PrerequisiteException carrying the command, stderr and stdout.
    /// </summary>
    public async Task CreateVirtualEnv(string envName, string workingDirectory)
    {
        var createVirtualEnvCommand = string.Format(CreateVirtualEnvCommand, "3.13", envName);

        var commandResult =
            await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingDirectory, createVirtualEnvCommand, UvExecutionEnvironment),
                CommandExecutionTimeout.ExtraSlowCommand);

        if (commandResult.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to create virtual env.",
                ResolvingModuleType.Python, createVirtualEnvCommand, commandResult.Error, commandResult.Output);
        }
    }

    /// <summary>
    /// Fills the embedded InstallOneByOne.sh template with one array entry per dependency, writes
    /// it under a random name in workingFolder, runs it with bash and deletes it before checking
    /// the result.
    /// </summary>
    public async Task<CommandResult> ExecuteScriptCommand(IDictionary<string, string> proxyEnvVars,
        Dictionary<string, string> dependencyList, string additionalParameters, string workingFolder,
        string venvPath, CancellationToken cancellationToken)
    {
        const string destinationScriptFileName = "InstallOneByOne.sh";
        using var scriptReader = new StreamReader(_embeddedResourceProvider.GetResourceStream<IAssemblyAnchor>(
            $"Templates.{destinationScriptFileName}"));
        var scriptFileContent = await scriptReader.ReadToEndAsync(cancellationToken);
        // GetRandomFileName gives each run its own name, so concurrent runs in one folder do not
        // overwrite each other's script.
        var scriptFile = _fileSystem.Path.Combine(workingFolder, _fileSystem.Path.GetRandomFileName());
        // Disposed right after the run below, and by the using when writing or running throws.
        using var disposableScriptFile = new Disposable(DeleteFile(scriptFile), _logger);

        var scriptPackages = new StringBuilder();
        var packageCount = 0;

        // With one entry keyed requests on Unix, this writes packages[0:0]=requests and
        // packages[0:1]="<venv>/bin/activate && uv pip install <value> requests --no-cache-dir",
        // with the activate path prefixed by ". ". An empty dictionary leaves the packages block
        // empty and the count 0.
        foreach (var (packageName, version) in dependencyList)
        {
            var installArg = string.Format(InstallPipCommand, version, packageName);
            // TrimEnd removes the trailing space left when additionalParameters is empty.
            var fullArg = $"{CombineCommandWithActivation(venvPath, installArg)} {additionalParameters}".TrimEnd();
            scriptPackages.Append("packages[").Append(packageCount).Append(":0]=")
                .AppendLine(packageName.Replace("\\", ""));
            scriptPackages.Append("packages[").Append(packageCount).Append(":1]=").AppendLine($"\"{fullArg}\"");
            packageCount++;
        }

        // The template must contain the {packages} and {packagesCount} placeholders; any other
        // text is left as is.
        scriptFileContent = scriptFileContent.Replace("{packages}", scriptPackages.ToString());
        scriptFileContent = scriptFileContent.Replace("{packagesCount}", packageCount.ToString());

        await _fileSystem.File.WriteAllTextAsync(scriptFile, scriptFileContent, cancellationToken);

        // The script is run with bash on every operating system.
        var runScriptCommand = $"bash {PathUtil.SanitizeFilePath(_operatingSystemProvider, scriptFile)}";

        _logger.Info($"Executing `{runScriptCommand}` in {nameof(workingFolder)}={workingFolder}");

        var commandRequest =
            new CommandRequest(workingFolder, runScriptCommand, proxyEnvVars, UvExecutionEnvironment);
        // No timeout argument is passed here, unlike the venv and tree commands.
        var result = await _commandExecutor.ExecuteCommand(commandRequest);

        // The script is deleted before the version check, which may throw.
        disposableScriptFile.Dispose();
        
        CheckPythonVersionSupportOnCommandResult(result, runScriptCommand, workingFolder);

        return result;
    }

    public async Task<CommandResult> GenerateDependencyTree(
        string venvPath,
        string workingFolder,
        string? projectName = null)
    {
        // Uses uv pip tree inside the activated venv instead of uv tree.
        var dependencyTreeResolveCommand = CombineCommandWithActivation(venvPath, GetPipDependenciesTreeCommand);
        
        // Only a name matching PackageNameRegex is appended. For example, my_pkg and a match,
        // while a name with a space or a trailing dot does not, so it goes unpruned. The check
        // keeps arbitrary text out of the command line.
        if (!string.IsNullOrEmpty(projectName) && PackageNameRegex.IsMatch(projectName))
        {
            dependencyTreeResolveCommand += " --prune " + projectName;
        }
        
        // Use PIP to try and build the dependency tree since uv does not provide the dependency tree of compiled uv modules
        var commandResult =
            await _commandExecutor.ExecuteCommandAndReadOutputFile(
                new CommandRequest(workingFolder, dependencyTreeResolveCommand, UvExecutionEnvironment),
                CommandExecutionTimeout.ExtraSlowCommand);

        if (commandResult.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Failed to resolve uv dependency tree",
                ResolvingModuleType.Python, dependencyTreeResolveCommand, commandResult.Error, commandResult.Output);
        }

        return commandResult;
    }

    public async Task<CommandResult> GenerateUvDependencyTree(
        string workingFolder,
        string projectDirectory)
    {
        // uv tree reads the project from --directory, so the working folder can differ from the
        // project directory.
        var dependencyTreeResolveCommand = string.Format(GetUvDependenciesTreeFileCommand, PathUtil.SanitizeFilePath(_operatingSystemProvider, projectDirectory));
        
        var commandResult =
            await _commandExecutor.ExecuteCommandAndReadOutputFile(
                new CommandRequest(workingFolder, dependencyTreeResolveCommand, UvExecutionEnvironment),
                CommandExecutionTimeout.ExtraSlowCommand);

        if (commandResult.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Failed to resolve uv dependency tree",
                ResolvingModuleType.Python, dependencyTreeResolveCommand, commandResult.Error, commandResult.Output);
        }

        return commandResult;
    }

    public async Task<CommandResult> InstallRequirementsFile(
        IDictionary<string, string> proxyEnvVars,
        string additionalParameters,
        string requirementsFilePath,
        string workingFolder,
        string venvPath)
    {
        // The install runs with workingFolder as its current directory, so a relative path
        // resolves the same. For example, /w with /w/sub/req.txt gives sub/req.txt.
        requirementsFilePath =
            Path.GetRelativePath(workingFolder, requirementsFilePath); // we need relative path
        var installArg = string.Format(InstallPipRequirementsFileCommand,
            PathUtil.SanitizeFilePath(_operatingSystemProvider, requirementsFilePath));
        var installCommand = CombineCommandWithActivation(venvPath, installArg);
        var fullArg = $"{installCommand} {additionalParameters}";

        _logger.Info($"Executing `{fullArg}` in {nameof(workingFolder)}={workingFolder}");

        var commandResult =
            await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingFolder, fullArg, proxyEnvVars, UvExecutionEnvironment));
        // Throws on a non-zero exit and only logs a warning for a version mismatch on success.
        CheckPythonVersionSupportOnCommandResult(commandResult, fullArg, workingFolder);        

        return commandResult;
    }

    public async Task<CommandResult> InstallUsingSetupTools(IDictionary<string, string> proxyEnvVars,
        string additionalParameters, string workingFolder, string options, string venvPath)
    {
        // options is inserted verbatim as the install target and flags.
        var installArg = string.Format(InstallPipSetupToolsCommand, options);
        var installCommand = CombineCommandWithActivation(venvPath, installArg);
        var fullArg = $"{installCommand} {additionalParameters}";

        _logger.Info($"Executing `{fullArg}` in {nameof(workingFolder)}={workingFolder}");
        var commandResult =
            await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingFolder, fullArg, proxyEnvVars, UvExecutionEnvironment));
        CheckPythonVersionSupportOnCommandResult(commandResult, fullArg, workingFolder);        
        
        return commandResult;
    }

    public async Task<CommandResult> GetProjectMetadataFromSetupTools(IDictionary<string, string> proxyEnvVars,
        string workingFolder, string projectName, string venvPath)
    {
        // importlib_metadata is installed first because the script imports it, and it is removed
        // afterwards together with zipp.
        await InstallMetadataModule(proxyEnvVars, venvPath, workingFolder);
        
        var fullArg = CombineCommandWithPythonActivation(venvPath, ScriptToGetProjectMetadata(projectName));

        _logger.Info($"Executing `{fullArg}` in {nameof(workingFolder)}={workingFolder}");
        
        // This command's exit code is not checked; the caller receives the result as is.
        var commandResult =
            await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingFolder, fullArg, proxyEnvVars, UvExecutionEnvironment),
                CommandExecutionTimeout.ExtraSlowCommand);
        
        // Runs whatever the script returned, and throws if the uninstall fails even when the
        // script succeeded.
        await UninstallMetadataModule(proxyEnvVars, venvPath, workingFolder);
        
        return commandResult;
    }
    
    private async Task InstallMetadataModule(IDictionary<string, string> proxyEnvVars, string venvPath, string workingFolder)
    {
        var installCommand = CombineCommandWithActivation(venvPath, InstallPipMetadataModuleCommand);
        
        var commandResult =
            await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingFolder, installCommand, proxyEnvVars, UvExecutionEnvironment), CommandExecutionTimeout.ExtraSlowCommand);

        if (commandResult.ExitCode != 0)
        {
            // The exception reports the bare uv command without the activation prefix.
            throw new PrerequisiteException("Failed to install uv metadata module",
                ResolvingModuleType.Python, InstallPipMetadataModuleCommand, commandResult.Error, commandResult.Output);
        }
    }
    
    private async Task UninstallMetadataModule(IDictionary<string, string> proxyEnvVars, string venvPath, string workingFolder)
    {
        var installCommand = CombineCommandWithActivation(venvPath,UninstallPipMetadataModuleCommand);
        
        var commandResult =
            await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingFolder, installCommand, proxyEnvVars, UvExecutionEnvironment), CommandExecutionTimeout.ExtraSlowCommand);

        if (commandResult.ExitCode != 0)
        {
            throw new PrerequisiteException("Failed to uninstall uv metadata module",
                ResolvingModuleType.Python, UninstallPipMetadataModuleCommand, commandResult.Error, commandResult.Output);
        }
    }

    private string ScriptToGetProjectMetadata(string projectName)
    {
        // Hex-encoding means quotes or shell characters in the name never reach the command line.
        // For example, ab becomes 6162, and bytes.fromhex decodes it back inside Python.
        var encodedProjectName = Convert.ToHexString(Encoding.UTF8.GetBytes(projectName));
        // get_all returns None when a field is absent, so the output lines can read
        // Provides-Extra: None.
        var script = "import importlib_metadata; metadata = importlib_metadata.metadata(bytes.fromhex('" + encodedProjectName + "').decode('utf-8')); providesExtra = metadata.get_all('Provides-Extra'); print(f'Provides-Extra: {providesExtra}'); requiresDist = metadata.get_all('Requires-Dist'); print(f'Requires-Dist: {requiresDist}');";

        // On non-Windows systems the quotes around the script are emitted backslash-escaped as
        // \"...\"; on Windows they are plain double quotes.
        if (!_operatingSystemProvider.IsWindows())
        {
            return "-c \\\"" + script + "\\\"";
        }
        
        return "-c \"" + script + "\"";
    }

    /// <summary>
    /// For example, venv v with "uv pip list" gives ". v/bin/activate &amp;&amp; uv pip list" on
    /// Unix and "v\Scripts\activate &amp;&amp; uv pip list" on Windows.
    /// </summary>
    private string CombineCommandWithActivation(string venvPath, string command)
    {
        if (!_operatingSystemProvider.IsWindows())
        {
            return $". {venvPath}/bin/activate && " + command;
        }

        return $"{venvPath}\\Scripts\\activate && " + command;
    }

    /// <summary>
    /// Same as CombineCommandWithActivation, but inserts python before the command, so the command
    /// is the interpreter's arguments.
    /// </summary>
    private string CombineCommandWithPythonActivation(string venvPath, string command)
    {
        if (!_operatingSystemProvider.IsWindows())
        {
            return $". {venvPath}/bin/activate && {PythonExecutable} {command}";
        }

        return $"{venvPath}\\Scripts\\activate && {PythonExecutable} {command}";
    }

    /// <summary>
    /// The existence check makes a second run of the action do nothing once the file is gone.
    /// </summary>
    private Action DeleteFile(string file)
    {
        return () =>
        {
            if (_fileSystem.File.Exists(file))
            {
                _fileSystem.DeleteFile(file, _logger);
            }
        };
    }

    /// <summary>
    /// Runs with an empty working directory and SlowCommand timeout. tool is only passed to the log
    /// calls. Returns null when the command does not succeed.
    /// </summary>
    private async Task<string?> GetToolVersionOutput(ExecutionEnvironment? executionEnvironment,
        string packageManager, string command, string? tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);

        var commandResult =
            await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, command, executionEnvironment),
                CommandExecutionTimeout.SlowCommand);
        if (!commandResult.Success)
        {
            _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
            return null;
        }

        return commandResult.Output;
    }

    /// <summary>
    /// A non-zero exit with a version match throws LanguageVersionException, and without one throws
    /// InstallDependenciesFailureException. A zero exit with a match only logs a warning, and a
    /// zero exit without one does nothing.
    /// </summary>
    private void CheckPythonVersionSupportOnCommandResult(CommandResult result, string command, string workingFolder)
    {
        var errorMessage = $"Python language version installed is not supported for this project: {workingFolder}";
        // Both streams are searched because the mismatch message may appear on either.
        var isUnsupportedVersion = PythonVersionNotSupportedRegex.Match(result.Error).Success ||
                                   PythonVersionNotSupportedRegex.Match(result.Output).Success;
        if (result.ExitCode != 0)
        {
            if (!isUnsupportedVersion)
            {
                throw new InstallDependenciesFailureException("Uv package manager failed",
                    ResolvingModuleType.Python, command, result.Error, result.Output);

            }

            _logger.Warning(errorMessage);
            throw new LanguageVersionException($"Uv package manager failed - {errorMessage}",
                ResolvingModuleType.Python, Language, command, result.Error, result.Output);
        }

        if (isUnsupportedVersion)
        {
            _logger.Warning(errorMessage);
        }
    }
}

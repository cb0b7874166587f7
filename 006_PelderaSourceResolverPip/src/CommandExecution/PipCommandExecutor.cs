/*
 * Runs python3 and pip commands through the shared command executor and turns every failure into a
 * typed PackageManagerException. Each pip or pipdeptree command is prefixed with the activate
 * script under venvPath, so these commands depend on CreateVirtualEnv having made that environment
 * first. Setup steps (venv creation and module installs) throw PrerequisiteException, and the
 * graph step throws BuildDependenciesHierarchyException. Both install paths go through
 * CheckInstallResult, which separates Python version mismatches from other pip failures.
 * ExecuteScriptCommand writes a temporary bash script from an embedded template, listing each
 * package with its own install command, runs it, and deletes the script afterwards.
 */
using System.IO.Abstractions;
using System.Text;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipCommandExecutor
{
    /// <summary>
    /// Succeeds only when `python3 -m pip --version` exits successfully from an empty working
    /// directory; the version text itself is never read.
    /// </summary>
    Task<bool> IsInstalled();
    Task CreateVirtualEnv(string venvPath, string workingDirectory);
    Task InstallPipDependencyTreeModule(IDictionary<string, string>? proxyEnvVars, string venvPath, string workingFolder);
    Task InstallGraphvizModule(IDictionary<string, string>? proxyEnvVars, string venvPath, string workingFolder);

    /// <summary>
    /// pipdeptree's graph of the environment's packages, in dot.
    /// </summary>
    Task<CommandResult> GenerateDependencyGraph(string venvPath, string workingFolder);

    Task<CommandResult> InstallRequirementsFile(IDictionary<string, string> proxyEnvVars,
        string additionalParameters, string requirementsFilePath, string workingFolder, string venvPath);

    Task<CommandResult> ExecuteScriptCommand(IDictionary<string, string> proxyEnvVars,
        Dictionary<string, string> dependencyList, string additionalParameters, string workingFolder,
        string venvPath, CancellationToken cancellationToken);
}

/// <summary>
/// Runs pip in a virtual environment made with python3 -m venv; failures raise the same
/// PackageManagerException kinds as the uv executor.
/// </summary>
internal sealed class PipCommandExecutor(
    IOperatingSystemProvider operatingSystemProvider,
    ICommandExecutor commandExecutor,
    IExtendedLogger logger,
    IEmbeddedResourceProvider embeddedResourceProvider,
    IFileSystem fileSystem) : IPipCommandExecutor
{
    private const string VersionCommand = "python3 -m pip --version";
    private const string CreateVirtualEnvCommand = "python3 -m venv {0}";
    /// <summary>
    /// {0} takes per-package options and {1} the package. For example, options "--pre" and package
    /// "numpy" give "pip install --pre numpy --no-cache-dir". Module installs pass empty options.
    /// </summary>
    private const string InstallPipCommand = "pip install {0} {1} --no-cache-dir";
    private const string InstallPipRequirementsFileCommand = "pip install -r {0} --no-cache-dir";
    /// <summary>
    /// Leaves pipdeptree and graphviz, which InstallModule adds to the venv, out of the graph,
    /// along with setuptools and wheel.
    /// </summary>
    private const string GetDependencyGraphCommand = "pipdeptree --graph-output dot --exclude pipdeptree,graphviz,setuptools,wheel";

    /// <summary>
    /// Matches either of two pip error lines. CheckInstallResult tests it against both the error
    /// and the output text of a failed install.
    /// </summary>
    private static readonly Regex PythonVersionNotSupportedRegex = new(
        "(?:ERROR: Could not find a version that satisfies the requirement python)|(?:ERROR: Ignored the following versions that require a different python version)",
        RegexOptions.Compiled);

    public async Task<bool> IsInstalled() =>
        (await commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, VersionCommand, null),
            CommandExecutionTimeout.SlowCommand)).Success;

    public async Task CreateVirtualEnv(string venvPath, string workingDirectory)
    {
        // venvPath is inserted as given, so a relative path is taken from workingDirectory, where
        // the command runs.
        var command = string.Format(CreateVirtualEnvCommand, venvPath);
        var result = await commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, null),
            CommandExecutionTimeout.ExtraSlowCommand);
        if (!result.Success)
        {
            throw new PrerequisiteException("Failed to create virtual env.", ResolvingModuleType.Python, command,
                result.Error, result.Output);
        }
    }

    public Task InstallPipDependencyTreeModule(IDictionary<string, string>? proxyEnvVars, string venvPath,
        string workingFolder) => InstallModule("pipdeptree", proxyEnvVars, venvPath, workingFolder);

    public Task InstallGraphvizModule(IDictionary<string, string>? proxyEnvVars, string venvPath,
        string workingFolder) => InstallModule("graphviz", proxyEnvVars, venvPath, workingFolder);

    public async Task<CommandResult> GenerateDependencyGraph(string venvPath, string workingFolder)
    {
        // Runs inside the activated venv, so the graph covers that environment's packages; no
        // proxy variables are given here.
        var command = Activate(venvPath, GetDependencyGraphCommand);
        var result = await commandExecutor.ExecuteCommandAndReadOutputFile(
            new CommandRequest(workingFolder, command, null), CommandExecutionTimeout.ExtraSlowCommand);
        if (!result.Success)
        {
            throw new BuildDependenciesHierarchyException("Failed to resolve pip dependency graph",
                ResolvingModuleType.Python, command, result.Error, result.Output);
        }

        return result;
    }

    public async Task<CommandResult> InstallRequirementsFile(IDictionary<string, string> proxyEnvVars,
        string additionalParameters, string requirementsFilePath, string workingFolder, string venvPath)
    {
        // The path is made relative because the command runs in workingFolder. For example,
        // workingFolder /repo and file /repo/app/requirements.txt give app/requirements.txt.
        var relativePath = fileSystem.Path.GetRelativePath(workingFolder, requirementsFilePath);
        // additionalParameters follow the whole `activate && pip` chain, so they land on the pip
        // command, e.g. ". /v/bin/activate && pip install -r app/requirements.txt --no-cache-dir
        // --user".
        var command = $"{Activate(venvPath, string.Format(InstallPipRequirementsFileCommand, PathUtil.SanitizeFilePath(operatingSystemProvider, relativePath)))} {additionalParameters}";
        logger.Info($"Executing `{command}` in {nameof(workingFolder)}={workingFolder}");
        var result = await commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, command, proxyEnvVars, null));
        // CheckInstallResult throws on every failure, so a returned result has always succeeded.
        CheckInstallResult(result, command, workingFolder);
        return result;
    }

    public async Task<CommandResult> ExecuteScriptCommand(IDictionary<string, string> proxyEnvVars,
        Dictionary<string, string> dependencyList, string additionalParameters, string workingFolder,
        string venvPath, CancellationToken cancellationToken)
    {
        // The template is read from the embedded resource named relative to the anchor type's
        // assembly; the reader is disposed when the method ends.
        using var template = new StreamReader(embeddedResourceProvider.GetResourceStream<IAssemblyAnchor>("Templates.InstallOneByOne.sh"));
        var packages = new StringBuilder();
        var count = 0;
        // Each dependency becomes two bash array entries keyed by its index. With options "--pre"
        // and package "numpy" at index 0, this gives packages[0:0]=numpy and packages[0:1]=".
        // /v/bin/activate && pip install --pre numpy --no-cache-dir".
        foreach (var (packageName, options) in dependencyList)
        {
            // TrimEnd removes the space left when additionalParameters is empty, so the quoted
            // command has no trailing space.
            var install = $"{Activate(venvPath, string.Format(InstallPipCommand, options, packageName))} {additionalParameters}".TrimEnd();
            // Backslashes are stripped from the name entry only; the install command keeps the
            // name unchanged.
            packages.Append("packages[").Append(count).Append(":0]=").AppendLine(packageName.Replace("\\", ""));
            packages.Append("packages[").Append(count).Append(":1]=").AppendLine($"\"{install}\"");
            count++;
        }

        // The script gets a random name inside workingFolder. The using declaration deletes it
        // when the method exits, whether the run succeeds or CheckInstallResult throws.
        var script = fileSystem.Path.Combine(workingFolder, fileSystem.Path.GetRandomFileName());
        using var deleteScript = new Disposable(() => fileSystem.File.Delete(script), logger);
        // An empty dependency list still writes a script, with an empty {packages} block and
        // {packagesCount} of 0.
        await fileSystem.File.WriteAllTextAsync(script, (await template.ReadToEndAsync(cancellationToken))
            .Replace("{packages}", packages.ToString()).Replace("{packagesCount}", count.ToString()), cancellationToken);

        var command = $"bash {PathUtil.SanitizeFilePath(operatingSystemProvider, script)}";
        logger.Info($"Executing `{command}` in {nameof(workingFolder)}={workingFolder}");
        var result = await commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, command, proxyEnvVars, null));
        CheckInstallResult(result, command, workingFolder);
        return result;
    }

    private async Task InstallModule(string module, IDictionary<string, string>? proxyEnvVars, string venvPath,
        string workingFolder)
    {
        var command = Activate(venvPath, string.Format(InstallPipCommand, string.Empty, module));
        var result = await commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, command, proxyEnvVars, null),
            CommandExecutionTimeout.ExtraSlowCommand);
        if (!result.Success)
        {
            throw new PrerequisiteException($"Failed to install pip {module} module", ResolvingModuleType.Python,
                command, result.Error, result.Output);
        }
    }

    /// <summary>
    /// On Windows the venv's Scripts\activate is called directly. Elsewhere bin/activate is sourced
    /// with "." so the activation applies to the same shell that runs the command after &amp;&amp;,
    /// e.g. ". /tmp/v/bin/activate &amp;&amp; pipdeptree ...".
    /// </summary>
    private string Activate(string venvPath, string command) => operatingSystemProvider.IsWindows()
        ? $"{venvPath}\\Scripts\\activate && {command}"
        : $". {venvPath}/bin/activate && {command}";

    private void CheckInstallResult(CommandResult result, string command, string workingFolder)
    {
        // The regex is evaluated before the success check, but its result is used only when the
        // command failed.
        var unsupportedPython = PythonVersionNotSupportedRegex.IsMatch(result.Error) ||
                                PythonVersionNotSupportedRegex.IsMatch(result.Output);
        if (result.Success)
        {
            return;
        }

        // A failure without either version message is reported as a general pip failure.
        if (!unsupportedPython)
        {
            throw new InstallDependenciesFailureException("Pip package manager failed", ResolvingModuleType.Python,
                command, result.Error, result.Output);
        }

        // A version mismatch is logged as a warning naming the project folder, then thrown as
        // LanguageVersionException for "Python".
        var message = $"Python language version installed is not supported for this project: {workingFolder}";
        logger.Warning(message);
        throw new LanguageVersionException($"Pip package manager failed - {message}", ResolvingModuleType.Python,
            "Python", command, result.Error, result.Output);
    }
}

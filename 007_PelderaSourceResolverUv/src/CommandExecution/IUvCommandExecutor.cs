/*
 * Contract for running uv commands against a project and its virtual environment, implemented by
 * UvCommandExecutor below. It covers creating the venv, installing dependencies by requirements
 * file, setup tools options or a per-package script, reading project metadata, and producing
 * dependency trees with either uv pip tree or uv tree. It also inherits execution-environment
 * reporting.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Uv.CommandExecution;

internal interface IUvCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsInstalled();
    /// <summary>
    /// UvCommandExecutor treats the first argument as the venv name passed to uv venv and the
    /// second as the folder the command runs in.
    /// </summary>
    Task CreateVirtualEnv(string venvDirPath, string projectRoot);
    /// <summary>
    /// Throws when the tree command exits non-zero; projectName is only applied when it is a valid
    /// distribution name.
    /// </summary>
    Task<CommandResult> GenerateDependencyTree(string venvDirPath, string projectRoot, string? projectName = null);

    /// <summary>
    /// Each dependencyList entry becomes one install command in a generated bash script.
    /// </summary>
    Task<CommandResult> ExecuteScriptCommand(IDictionary<string, string> proxyEnvVars,
        Dictionary<string, string> dependencyList, string additionalParameters, string workingFolder,
        string venvPath, CancellationToken cancellationToken);

    Task<CommandResult> InstallRequirementsFile(IDictionary<string, string> proxyEnvVars,
        string additionalParameters, string requirementsFilePath, string workingFolder, string venvPath);

    Task<CommandResult> InstallUsingSetupTools(IDictionary<string, string> proxyEnvVars,
        string additionalParameters, string workingFolder, string options, string venvPath);

    Task<CommandResult> GetProjectMetadataFromSetupTools(IDictionary<string, string> proxyEnvVars,
        string workingFolder, string projectName, string venvPath);
    
    /// <summary>
    /// The first argument is where the command runs, the second the project directory passed to uv
    /// tree.
    /// </summary>
    Task<CommandResult> GenerateUvDependencyTree(string baseDirectory, string dependencyProjectRoot);
}

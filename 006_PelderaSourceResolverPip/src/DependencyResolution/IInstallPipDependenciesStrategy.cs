using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

/// <summary>
/// One way of installing a requirements file; strategies are tried by ascending Priority.
/// </summary>
internal interface IInstallPipDependenciesStrategy
{
    int Priority { get; }

    bool CanInstall();

    Task<InstallationResultDto> TryInstall(
        string venvPath,
        string baseDirectory,
        string manifestFilePath,
        string additionalParameters,
        IPipCommandExecutor commandExecutor,
        IDictionary<string, string> proxyEnvVars);
}

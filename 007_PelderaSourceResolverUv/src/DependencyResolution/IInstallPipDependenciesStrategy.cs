/*
 * Contract for one dependency installation approach: CanInstall says whether it applies, Priority
 * gives its rank value, and TryInstall runs it through a supplied IUvCommandExecutor, returning an
 * InstallationResultDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.Models;

namespace Peldera.SourceResolver.Uv.DependencyResolution;

internal interface IInstallPipDependenciesStrategy
{
    int Priority { get; }

    bool CanInstall();

    Task<InstallationResultDto> TryInstall(
        string venvPath,
        string baseDirectory,
        string manifestFilePath,
        string additionalParameters,
        IUvCommandExecutor commandExecutor,
        IDictionary<string, string> proxyEnvVars);
}

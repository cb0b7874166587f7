/*
 * Installs the whole requirements file with one executor call. A PackageManagerException becomes a
 * failed result carrying it; other exceptions propagate. The strategy is always eligible and has
 * priority 0, so RequirementsResolution tries it first.
 */
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.Models;

namespace Peldera.SourceResolver.Uv.DependencyResolution;

internal sealed class InstallUvFullDependenciesStrategy : IInstallPipDependenciesStrategy
{
    public int Priority => 0;

    public bool CanInstall()
    {
        return true;
    }

    public async Task<InstallationResultDto> TryInstall(string venvPath, string baseDirectory,
        string manifestFilePath, string additionalParameters, IUvCommandExecutor commandExecutor,
        IDictionary<string, string> proxyEnvVars)
    {
        try
        {
            await commandExecutor.InstallRequirementsFile(proxyEnvVars, additionalParameters, manifestFilePath,
                baseDirectory,
                venvPath);
        }
        catch (PackageManagerException e)
        {
            // No failed packages are recorded here.
            return new InstallationResultDto
            {
                IsSuccess = false, Exception = e
            };
        }

        return new InstallationResultDto
        {
            IsSuccess = true, Exception = null
        };
    }
}

/*
 * Installs the whole requirements file with one executor call and returns the outcome as a result
 * instead of throwing. Its priority is 0 and it is always eligible, so RequirementsResolution
 * tries it first.
 */
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class InstallPipFullDependenciesStrategy : IInstallPipDependenciesStrategy
{
    public int Priority => 0;
    
    public bool CanInstall() 
    {
        return true;
    }

    public async Task<InstallationResultDto> TryInstall(string venvPath,
        string baseDirectory,
        string manifestFilePath,
        string additionalParameters,
        IPipCommandExecutor commandExecutor,
        IDictionary<string, string> proxyEnvVars)
    {
        try
        {
            await commandExecutor.InstallRequirementsFile(proxyEnvVars, 
                additionalParameters, 
                manifestFilePath, 
                baseDirectory, 
                venvPath);
        }
        catch (PackageManagerException e)
        {
            // The exception is returned rather than thrown, so the caller can fall back to the
            // next strategy. The caller rethrows it only if no strategy succeeds.
            return new InstallationResultDto { IsSuccess = false, Exception = e };
        }
        return new InstallationResultDto { IsSuccess = true, Exception = null };
    }
}

/*
 * Resolves one manifest file into the given resolution service, running commands through the
 * executor only when one is supplied.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal interface IPipResolutionService
{
    Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService,
        IPipCommandExecutor? commandExecutor, string baseDirectory, string manifestFilePath);
}

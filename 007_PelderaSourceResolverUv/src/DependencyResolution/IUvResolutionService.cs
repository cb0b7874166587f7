/*
 * Contract for resolving a manifest's dependencies in a base directory, using the given uv
 * executor and reporting through the dependency resolution service.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Uv.CommandExecution;

namespace Peldera.SourceResolver.Uv.DependencyResolution;

internal interface IUvResolutionService
{
    Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, IUvCommandExecutor commandExecutor, string baseDirectory, string manifestFilePath);
}

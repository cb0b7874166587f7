/*
 * Contract for turning pip dependency graph text into dependencies registered on a resolution
 * service. The caller supplies the names of known direct dependencies and the packages to mark as
 * potentially private.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.Parsers;

public interface IPipOutputGraphParser
{
    void Parse(
        IDependencyResolutionService dependencyResolutionService,
        ISet<string> directDependencies,
        IEnumerable<Package> potentialPrivate,
        string outputGraph
    );
}

/*
 * Adapts pipdeptree-style text output. Parse splits the text into PipTreeRow rows, and
 * ResolveTreeDependencies passes the result's dependencies and the given service to the generic
 * text-tree resolver.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Pip.Parsers;

public sealed class PipOutputParserProvider : IPipOutputParserProvider
{
    public IReadOnlyCollection<PipTreeRow> Parse(string rawOutput) =>
        PipTreeRow.Parse(rawOutput);

    public void ResolveTreeDependencies(
        DependencyServiceResolutionResult<PipTreeRow> resolutionResult,
        IDependencyResolutionService resolutionService
    ) => TextTreeDependencyResolver<PipTreeRow>.ResolveTreeDependencies(resolutionResult.Dependencies, resolutionService);
}

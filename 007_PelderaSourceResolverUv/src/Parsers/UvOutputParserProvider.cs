/*
 * Adapts static helpers to the IUvOutputParserProvider interface. Parse and ParseNativeProjectTree
 * pass raw uv tree text to UvTreeRow. ResolveTreeDependencies hands the dependencies of a
 * resolution result, with the given service, to the shared text-tree resolver.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Uv.Parsers;

public sealed class UvOutputParserProvider : IUvOutputParserProvider
{
    public IReadOnlyCollection<UvTreeRow> Parse(string rawOutput)
    {
        return UvTreeRow.Parse(rawOutput);
    }

    /// <summary>
    /// Unlike Parse, this path drops root rows and sets development and test flags from group and
    /// extra annotations.
    /// </summary>
    public IReadOnlyCollection<UvTreeRow> ParseNativeProjectTree(string rawOutput)
    {
        return UvTreeRow.ParseNativeProjectTree(rawOutput);
    }

    public void ResolveTreeDependencies(
        DependencyServiceResolutionResult<Uv.Models.IPythonTreeDependency> resolutionResult,
        IDependencyResolutionService resolutionService)
    {
        TextTreeDependencyResolver<Uv.Models.IPythonTreeDependency>
            .ResolveTreeDependencies(resolutionResult.Dependencies, resolutionService);
    }
}

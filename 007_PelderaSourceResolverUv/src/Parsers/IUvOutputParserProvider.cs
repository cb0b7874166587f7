/*
 * Contract for parsing uv tree text into UvTreeRow items, in two output forms, and for passing a
 * tree resolution result to the resolution service.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Uv.Parsers;

internal interface IUvOutputParserProvider
{
    IReadOnlyCollection<UvTreeRow> Parse(string rawOutput);
    IReadOnlyCollection<UvTreeRow> ParseNativeProjectTree(string rawOutput);
    void ResolveTreeDependencies(DependencyServiceResolutionResult<Models.IPythonTreeDependency> resolutionResult, IDependencyResolutionService resolutionService);
}

using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.Parsers;

public interface IPipOutputParserProvider
{
    /// <summary>
    ///     Parses output of 'pipdeptree' tool
    /// </summary>
    IReadOnlyCollection<PipTreeRow> Parse(string rawOutput);

    /// <summary>
    ///     Resolves tree dependencies with provided <see cref="PipTreeRow" />.
    /// </summary>
    void ResolveTreeDependencies(
        DependencyServiceResolutionResult<PipTreeRow> resolutionResult,
        IDependencyResolutionService resolutionService
    );
}

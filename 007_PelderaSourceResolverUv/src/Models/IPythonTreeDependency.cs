/*
 * A parsed Python dependency-tree row with name, version and mutable development and test flags.
 */
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Uv.Models;

public interface IPythonTreeDependency : ITextTreeRow
{
    string Name { get; init; }
    string Version { get; init; }
    bool IsDevelopment { get; set; }
    bool IsTestDependency { get; set; }
}

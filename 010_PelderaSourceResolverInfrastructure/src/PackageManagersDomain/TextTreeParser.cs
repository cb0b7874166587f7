using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

/// <summary>
/// One row of a package manager's text tree; a larger Hierarchy is deeper in the tree.
/// </summary>
public interface ITextTreeRow
{
    int Hierarchy { get; set; }

    bool ShouldBeIgnored { get; set; }

    ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect);
}

public static class TextTreeDependencyResolver<T> where T : ITextTreeRow
{
    /// <summary>
    /// Adds every row as a dependency, direct when it is at the top, and links each row to the
    /// nearest row above it with a smaller Hierarchy. A package met again (the same name and version)
    /// is the same dependency. Ignored rows, and rows with no name, are skipped.
    /// </summary>
    public static void ResolveTreeDependencies(IEnumerable<T> rows, IDependencyResolutionService resolutionService)
    {
        var parents = new Stack<(int Hierarchy, ResolvedDependencyV2 Dependency)>();
        var added = new Dictionary<string, ResolvedDependencyV2>();
        foreach (var row in rows.Where(r => !r.ShouldBeIgnored && r.Hierarchy >= 0))
        {
            while (parents.Count > 0 && parents.Peek().Hierarchy >= row.Hierarchy)
            {
                parents.Pop();
            }

            var dependency = row.ToResolvedDependencyV2(isDirect: parents.Count == 0);
            if (string.IsNullOrEmpty(dependency.Id.Name))
            {
                continue;
            }

            if (added.TryGetValue(dependency.Id.ToString(), out var existing))
            {
                existing.IsDirectDependency |= dependency.IsDirectDependency;
                dependency = existing;
            }
            else
            {
                added.Add(dependency.Id.ToString(), dependency);
                resolutionService.AddDependency(dependency);
            }

            if (parents.Count > 0)
            {
                resolutionService.AddChildDependency(parents.Peek().Dependency, dependency);
            }

            parents.Push((row.Hierarchy, dependency));
        }
    }
}

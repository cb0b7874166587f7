/*
 * Reads a DOT-style pip dependency graph given as text. It registers one dependency per node on
 * the resolution service, then registers the parent-child links. GetNodes and GetEdges extract
 * nodes and edges separately by regex, both keyed by lowercased name, and Parse joins them. A node
 * counts as direct when its key is in the direct set or when no edge points at it. Every
 * AddDependency call comes before any AddChildDependency call, so both ends of a link are already
 * registered when the link is added.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.Parsers;

public sealed class PipOutputGraphParser(
    IExtendedLogger logger
) : IPipOutputGraphParser
{
    /// <summary>
    /// Matches edges such as "a" -&gt; "b", with the quotes optional. Each name ends at whitespace
    /// or a quote.
    /// </summary>
    private const string MatchEdgesRegex = """
                                           "*(?<source>[^"\s]+)"*\s+->\s+"*(?<target>[^"\s]+)"*
                                           """;

    /// <summary>
    /// Matches node lines such as "key" [label="name\nversion"], where \n is a literal backslash
    /// followed by n inside the label. GetNodes keys by the label name, not by the node id.
    /// </summary>
    private const string MatchNodesRegex =
        """
        \s+"*(?<package>[^\"]+)"*\s+\[label="(?<name>\S+)\\n(?<version>\S+)"\]
        """;

    public void Parse(
        IDependencyResolutionService dependencyResolutionService,
        ISet<string> directDependencies,
        IEnumerable<Package> potentialPrivate,
        string outputGraph
    )
    {
        // This mutates the caller's set, so "pip" is direct even when an edge targets it, and the
        // caller sees the added entry afterwards.
        directDependencies.Add("pip");

        var dependencies = GetNodes(outputGraph);
        var (childrenGraph, targets) = GetEdges(outputGraph);

        var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();

        foreach (var (key, (name, version)) in dependencies)
        {
            var dependency = CreateResolvedDependency(
                name: name,
                version: version,
                isDirect: directDependencies.Contains(key) || !targets.Contains(key)
            );

            // The lookup compares Package.Name with the lowercased key using plain ==, so a
            // package named "Requests" does not match the key "requests". The list is scanned once
            // per node.
            var potentialPrivateDependency = potentialPrivate.FirstOrDefault(dep => dep.Name == key);

            if (potentialPrivateDependency is not null)
            {
                dependency.PotentialPrivate = true;
                // The potentially private package's version replaces the version read from the
                // graph label.
                dependency.Id.Version = potentialPrivateDependency.Version;
            }

            if (resolvedDependencies.TryAdd(key, dependency))
            {
                if (childrenGraph.TryGetValue(key, out var childrenKeys))
                {
                    foreach (var childKey in childrenKeys)
                    {
                        // Children are known only from edges, so an edge whose target has no node
                        // line is logged and left out of Children.
                        if (dependencies.TryGetValue(childKey, out var childInfo))
                        {
                            var (childName, childVersion) = childInfo;
                            dependency.Children.Add(new ChildDependencyId(childName, childVersion));
                        }
                        else
                        {
                            logger.Warning($"Child dependency of {key} not found. Child name: {childKey}");
                        }
                    }
                }


                dependencyResolutionService.AddDependency(dependency);
            }
        }

        // This second pass links the dependencies registered above. An edge is skipped with a
        // warning when either of its ends had no node line.
        foreach (var (parentKey, childrenKeys) in childrenGraph)
        {
            foreach (var childKey in childrenKeys)
            {
                if (!resolvedDependencies.TryGetValue(parentKey, out var parent))
                {
                    logger.Warning($"Parent dependency not found. Parent name: {parentKey}");
                    continue;
                }

                if (!resolvedDependencies.TryGetValue(childKey, out var child))
                {
                    logger.Warning($"Child dependency not found. Child name: {childKey}");
                    continue;
                }

                dependencyResolutionService.AddChildDependency(parent, child);
            }
        }
    }


    /// <summary>
    /// Maps each lowercased label name to the name as written and its lowercased version. For
    /// example, label="Foo\n1.0" gives the entry foo -&gt; ("Foo", "1.0"). Dictionary.Add throws
    /// ArgumentException when two nodes share a lowercased name, such as "Foo" and "foo".
    /// </summary>
    private static IDictionary<string, (string Name, string Version)> GetNodes(string input)
    {
        var dictionary = new Dictionary<string, (string Name, string Version)>();
        var matches = Regex.Matches(input, MatchNodesRegex);

        foreach (Match match in matches)
        {
            var name = match.Groups["name"].Value.Trim();
            dictionary.Add(
                name.ToLower(),
                (name, Version: match.Groups["version"].Value.Trim().ToLower())
            );
        }

        return dictionary;
    }

    /// <summary>
    /// Builds an adjacency map from each source to its set of targets, plus the set of every
    /// target. For example, a -&gt; b and a -&gt; c give {a: {b, c}} with targets {b, c}. Repeated
    /// edges collapse because both collections are sets.
    /// </summary>
    private static (IDictionary<string, ISet<string>>, ISet<string>) GetEdges(string input)
    {
        var graph = new Dictionary<string, ISet<string>>();
        var targets = new HashSet<string>();
        var matches = Regex.Matches(input, MatchEdgesRegex);

        foreach (Match match in matches)
        {
            var source = match.Groups["source"].Value.Trim().ToLower();
            var target = match.Groups["target"].Value.Trim().ToLower();

            targets.Add(target);

            if (graph.TryGetValue(source, out var targetDependencies))
                targetDependencies.Add(target);
            else
                graph.Add(source, new HashSet<string> { target });
        }

        return (graph, targets);
    }

    /// <summary>
    /// Every call creates a new random Guid. Graph dependencies are never marked as development.
    /// </summary>
    private static ResolvedDependencyV2 CreateResolvedDependency(string name, string version, bool isDirect)
        => new(
            id: Guid.NewGuid(),
            name: name,
            version: version,
            isDirect: isDirect,
            isDevelopment: false,
            type: ResolvingModuleType.Location
        );
}

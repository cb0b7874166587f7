/*
 * Parses the text tree printed by uv into flat rows of name, version and depth, and turns a row
 * into a resolved dependency. Depth comes from the width of the non-word prefix before the name,
 * at four characters per level. Parse keeps every line, with roots at depth 0.
 * ParseNativeProjectTree drops roots and unmatched lines, and sets development and test flags from
 * group and extra annotations, passing a parent's flags down to children without an annotation.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Uv.Models;

namespace Peldera.SourceResolver.Uv.Parsers;

public sealed class UvTreeRow : IPythonTreeDependency, ITextTreeRow
{
    private const string TestGroupName = "test";

    /// <summary>
    /// Captures the leading run of non-word characters, such as tree glyphs and spaces, before a
    /// "name vX.Y" entry; only its length is used.
    /// </summary>
    private static readonly Regex IndentationRegex =
        new(@"^(\W*)([\w\.\-\[\]]+)\sv([\d\.]+)", RegexOptions.Compiled);

    /// <summary>
    /// The name may carry an extras suffix such as "requests[socks]", and the version is digits and
    /// dots only. An optional "(group: x)" or "(extra: x)" suffix fills kind and groupname. The
    /// pattern is unanchored, so the first name-version pair on the line wins.
    /// </summary>
    private static readonly Regex EntryRegex =
        new(
            @"(?<name>[\w\.\-\[\]]+)\sv(?<version>[\d\.]+)(?:\s*\((?<kind>group|extra):\s*(?<groupname>[\w\.\-]+)\))?",
            RegexOptions.Compiled);

    public int Hierarchy { get; set; }
    public string Name { get; init; } = null!;
    public string Version { get; init; } = null!;
    public bool IsDevelopment { get; set; }
    public bool IsTestDependency { get; set; }
    public bool ShouldBeIgnored { get; set; }
    
    /// <summary>
    /// Each call makes a new Guid, so converting the same row twice yields two distinct
    /// identifiers.
    /// </summary>
    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
    {
        return new ResolvedDependencyV2(
            Guid.NewGuid(),
            Name,
            Version,
            isDirect,
            IsDevelopment,
            ResolvingModuleType.Uv,
            IsTestDependency: IsTestDependency);
    }
    
    public static IReadOnlyCollection<UvTreeRow> Parse(string rawOutput)
    {
        return SplitLines(rawOutput)
            .Select(ParseLine)
            .ToList();
    }

    // Native uv marks a row with a " (group: <name>)" or " (extra: <name>)" annotation in the tree output.
    // Rows without an annotation inherit the classification of their parent row; root rows are skipped.
    public static IReadOnlyCollection<UvTreeRow> ParseNativeProjectTree(string rawOutput)
    {
        var rows = new List<UvTreeRow>();
        // Holds the flags last seen at each depth. Because the tree is printed depth-first, the
        // entry at depth n-1 when a depth-n row is read belongs to that row's parent, and siblings
        // overwrite older entries. A depth-1 row without an annotation finds no entry and gets
        // (false, false).
        var annotationsByHierarchy = new Dictionary<int, (bool IsDevelopment, bool IsTestDependency)>();

        foreach (var outputLine in SplitLines(rawOutput))
        {
            var hierarchy = GetHierarchyLevel(outputLine);
            if (hierarchy <= 0)
            {
                continue;
            }

            var entryMatch = EntryRegex.Match(outputLine);
            if (!entryMatch.Success)
            {
                continue;
            }

            annotationsByHierarchy.TryGetValue(hierarchy - 1, out var parentAnnotation);

            // For example, "├── pytest v8.0.0 (group: test)" at depth 1 is stored as test-only,
            // and the following "│   └── pluggy v1.4.0" at depth 2 inherits that.
            var row = entryMatch.Groups["kind"].Success
                ? ClassifyAnnotation(entryMatch.Groups["kind"].Value, entryMatch.Groups["groupname"].Value)
                : parentAnnotation;

            annotationsByHierarchy[hierarchy] = row;

            rows.Add(new UvTreeRow
            {
                Name = entryMatch.Groups["name"].Value,
                Version = entryMatch.Groups["version"].Value,
                Hierarchy = hierarchy,
                IsDevelopment = row.IsDevelopment,
                IsTestDependency = row.IsTestDependency
            });
        }

        return rows;
    }

    // A "test" dependency group marks a test dependency; any other group or extra marks a development dependency.
    private static (bool IsDevelopment, bool IsTestDependency) ClassifyAnnotation(string kind, string groupName)
    {
        // Only kind "group" with name "test" (case-insensitive) gives a test dependency; "(extra:
        // test)" and "(group: dev)" both count as development.
        if (!kind.Equals("group", StringComparison.OrdinalIgnoreCase) ||
            !groupName.Equals(TestGroupName, StringComparison.OrdinalIgnoreCase))
        {
            return (IsDevelopment: true, IsTestDependency: false);
        }

        return (IsDevelopment: false, IsTestDependency: true);
    }

    private static string[] SplitLines(string rawOutput)
    {
        return rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static UvTreeRow ParseLine(string outputLine)
    {
        var hierarchy = GetHierarchyLevel(outputLine);

        return hierarchy == 0
            ? GetRootDependency(outputLine)
            : GetChildDependency(outputLine, hierarchy);
    }

    private static int GetHierarchyLevel(string outputLine)
    {
        var indentationMatch = IndentationRegex.Match(outputLine);

        if (!indentationMatch.Success)
        {
            return -1;
        }

        int indentationLength = indentationMatch.Groups[1].Value.Length;
        // "├── " is four characters, giving depth 1; "│   └── " is eight, giving depth 2; a root
        // line has no prefix and gives 0.
        int hierarchyLevel = indentationLength / 4;
        return hierarchyLevel;
    }

    private static UvTreeRow GetRootDependency(string outputLine)
    {
        return GetDependency(outputLine, hierarchy: 0);
    }

    private static UvTreeRow GetChildDependency(string outputLine, int hierarchy)
    {
        return GetDependency(outputLine, hierarchy);
    }

    private static UvTreeRow GetDependency(string outputLine, int hierarchy)
    {
        var regexMatch = EntryRegex.Match(outputLine);

        return new UvTreeRow
        {
            Name = regexMatch.Groups["name"].Value,
            Version = regexMatch.Groups["version"].Value,
            Hierarchy = hierarchy
        };
    }
}

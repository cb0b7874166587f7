/*
 * Models one line of pipdeptree's indented text output and parses whole outputs line by line. A
 * line without the "- " prefix is a root in the form name==version. On any other line, the
 * prefix's column becomes the hierarchy value and the text after the prefix gives the name and
 * version. Each row converts to a ResolvedDependencyV2 with a new random id.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Pip.Parsers;

public sealed class PipTreeRow : ITextTreeRow
{
    private const string PipDependencyTreeDependencyOutputPrefix = "- ";

    public int Hierarchy { get; set; }

    public string Name { get; init; }
    public string Version { get; init; }

    public bool IsDevelopment { get; set; }

    public bool ShouldBeIgnored { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) => new(
        id: Guid.NewGuid(),
        name: Name,
        version: Version,
        isDirect: isDirect,
        isDevelopment: IsDevelopment,
        type: ResolvingModuleType.Location
    );

    /// <summary>
    /// Empty entries are dropped, so blank lines produce no rows.
    /// </summary>
    public static IReadOnlyCollection<PipTreeRow> Parse(string rawOutput) =>
        rawOutput
            .Split(["\n", Environment.NewLine], StringSplitOptions.RemoveEmptyEntries)
            .Select(ParseLine).ToList();

    private static PipTreeRow ParseLine(string outputLine)
    {
        var hierarchyLevel = GetHierarchyLevel(outputLine);

        return hierarchyLevel != 0
            ? GetChildDependency(outputLine, hierarchyLevel)
            : GetRootDependency(outputLine);
    }

    /// <summary>
    /// IndexOf returns -1 when the prefix is absent, and Math.Max turns that into 0, which marks a
    /// root. The value is a character column, not a depth count. For example, "  - urllib3 [...]"
    /// gives 2.
    /// </summary>
    private static int GetHierarchyLevel(string outputLine)
        => Math.Max(
            outputLine.IndexOf(PipDependencyTreeDependencyOutputPrefix, StringComparison.Ordinal),
            0
        );

    /// <summary>
    /// A root line without "==" leaves depParts with one element, and reading depParts[1] then
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static PipTreeRow GetRootDependency(string outputLine)
    {
        var depParts = outputLine.Split("==");

        return new PipTreeRow
        {
            Name = depParts[0],
            Version = depParts[1],
            Hierarchy = 0
        };
    }

    /// <summary>
    /// For "  - urllib3 [required: &gt;=1.21, installed: 1.26]", the text after the prefix splits
    /// on spaces. The first token gives the name "urllib3", and the last token "1.26]" loses its
    /// "]" to give the version "1.26".
    /// </summary>
    private static PipTreeRow GetChildDependency(string outputLine, int hierarchy)
    {
        var dependency = outputLine[(hierarchy + PipDependencyTreeDependencyOutputPrefix.Length)..];
        var depParts = dependency.Split(" ");

        return new PipTreeRow
        {
            Name = depParts[0].Trim(),
            Version = depParts[^1].TrimEnd(']'),
            Hierarchy = hierarchy
        };
    }
}

/*
 * Extracts a normalized distribution name and the version from a wheel filename, and returns false
 * for anything not shaped like one. The stem before ".whl" must split on "-" into five parts, or
 * into six when the third part is a build tag that starts with a digit. For example,
 * "Foo_Bar-1.0-py3-none-any.whl" gives the name "foo-bar" and the version "1.0".
 */
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Pip.Parsers;

public static class PipWheelFilenameParser
{
    private const string WheelExtension = ".whl";

    private static readonly Regex NameSeparators = new("[-_.]+", RegexOptions.Compiled);

    public static bool TryParse(string filename, out string? name, out string? version)
    {
        name = null;
        version = null;

        if (string.IsNullOrWhiteSpace(filename) ||
            !filename.EndsWith(WheelExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var stem = filename[..^WheelExtension.Length];
        var parts = stem.Split('-');
        if (parts.Length is not (5 or 6))
        {
            return false;
        }

        var distribution = parts[0];
        var wheelVersion = parts[1];

        if (string.IsNullOrWhiteSpace(distribution) ||
            string.IsNullOrWhiteSpace(wheelVersion))
        {
            return false;
        }

        if (parts.Length == 6 && !IsValidBuildTag(parts[2]))
        {
            return false;
        }

        name = NormalizeDistributionName(distribution);
        version = wheelVersion;
        return true;
    }

    private static bool IsValidBuildTag(string buildTag)
        => buildTag.Length > 0 && char.IsDigit(buildTag[0]);

    /// <summary>
    /// Each run of '-', '_' or '.' collapses into a single '-', so "a._b" becomes "a-b".
    /// </summary>
    private static string NormalizeDistributionName(string distribution)
        => NameSeparators.Replace(distribution, "-").ToLowerInvariant();
}

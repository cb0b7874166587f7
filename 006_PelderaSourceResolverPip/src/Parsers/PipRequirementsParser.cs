using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Pip.Parsers;

/// <summary>
/// Extracts normalized package names only from requirement lines; versions are discarded.
/// </summary>
public sealed class PipRequirementsParser : IPipRequirementsParser
{
    private static readonly Regex OptionOrUrlLine = new(@"^\s*(-|[A-Za-z][A-Za-z0-9+.\-]*://)", RegexOptions.Compiled);
    private static readonly Regex Extras = new(@"\[[^\]]*\]", RegexOptions.Compiled);

    public IEnumerable<string> ParsePackagesNames(IEnumerable<string> requirementsFileLines)
    {
        var rawList = new List<string>();

        foreach (var rawLine in requirementsFileLines)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
                continue;

            /*  #egg=name-version  OR   &egg=name-version
                examples:
                   https://git+...git#egg=utils-version1
                   https://git+...git&egg=utils-version1
             */
            var eggMatch = Regex.Match(rawLine, @"[#&]egg=([A-Za-z0-9._\-]+)");
            // An egg fragment names the package directly, so the rest of the URL is not parsed.
            if (eggMatch.Success)
            {
                var pkg = NormalizePackageName(eggMatch.Groups[1].Value);
                rawList.Add(pkg);
                continue;
            }

            // Option lines (-r, --index-url, -e ...) and URLs without an egg fragment name no
            // package.
            if (OptionOrUrlLine.IsMatch(rawLine))
                continue;

            // Drops the environment marker after ";", then extras such as "[security,socks]", so
            // the name keeps no bracket and the comma between extras splits nothing. A line that
            // starts with ";" leaves nothing and is skipped.
            var lineWithoutEnv = Extras.Replace(rawLine.Split(';')[0], string.Empty);
            
            if (lineWithoutEnv.Length < 1) 
                continue;
            
            // Splitting on ',', '&' and '|' can produce fragments that are only version
            // specifiers, such as "<3". These are dropped below because nothing precedes the
            // operator.
            foreach (var part in lineWithoutEnv.Split(new[] { ',', '&', '|' }))
            {
                if (!string.IsNullOrWhiteSpace(part))
                    rawList.Add(part.Replace("(", string.Empty).Trim());
            }

        }

        var result = new List<string>();

        foreach (var item in rawList)
        {
            if (string.IsNullOrWhiteSpace(item)) continue;

            /* suffix with specific versions: =, >, <, ~, !, @ */
            var namePart = item.Split('=', '>', '<', '~', '!', '@', '#')[0];
            
            if (string.IsNullOrWhiteSpace(namePart)) continue;

            result.Add(NormalizePackageName(namePart));
        }

        return result;
    }

    /// <summary>
    /// Lowercases the name and turns "_" into "-", so "My_Pkg" and "my-pkg" compare equal. Dots are
    /// left as they are.
    /// </summary>
    public static string NormalizePackageName(string raw) =>
        raw.Trim().Replace("_", "-").ToLowerInvariant();
}

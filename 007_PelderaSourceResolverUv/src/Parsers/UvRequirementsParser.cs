/*
 * Turns requirements-file lines into normalized package names. A first pass keeps egg fragment
 * names and skips blank, option and URL lines. It also strips environment markers and extras and
 * splits compound specifiers. A second pass cuts each piece at the first version or reference
 * operator and normalizes what is left.
 */
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Uv.Parsers;

public sealed class UvRequirementsParser : IUvRequirementsParser
{
    private static readonly Regex OptionOrUrlLine = new(@"^\s*(-|[A-Za-z][A-Za-z0-9+.\-]*://)", RegexOptions.Compiled);
    private static readonly Regex Extras = new(@"\[[^\]]*\]", RegexOptions.Compiled);

    public IEnumerable<string> ParsePackagesNames(IEnumerable<string> requirementsFileLines)
    {
        var packages = new List<string>();

        foreach (var line in requirementsFileLines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Handle: #egg=pkg or &egg=pkg
            var eggMatch = Regex.Match(line, @"[#&]egg=([A-Za-z0-9._\-]+)");
            if (eggMatch.Success)
            {
                var egg = NormalizePackageName(eggMatch.Groups[1].Value);
                packages.Add(egg);
                continue;
            }

            // Option lines (-r, --index-url, -e ...) and URLs without an egg fragment name no
            // package.
            if (OptionOrUrlLine.IsMatch(line)) continue;

            // Remove environment markers: ; python_version<'3.11', etc.
            var lineWithoutEnv = line.Split(';');
            if (lineWithoutEnv.Length < 1) continue;

            // Drop extras such as "[security,socks]", then split the package part on ',', '&' and '|'
            var packagePart = Extras.Replace(lineWithoutEnv[0], string.Empty)
                .Split(new[] { ',', '&', '|' })
                .Select(p => p.Replace("(", string.Empty).Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p)); // avoid empty strings (maybe space)

            packages.AddRange(packagePart);
        }
        
        var versions = new List<string>();
        foreach (var package in packages)
        {
            if (string.IsNullOrWhiteSpace(package)) continue;

            var pkg = package
                .Split(new[] { '=', '>', '<', '~', '!', '@', '#' })
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(pkg)) continue;
            
            versions.Add(NormalizePackageName(pkg));
        }
        return versions;
    }

    /// <summary>
    /// Trims, lowercases and turns underscores into hyphens, so " Typing_Extensions" becomes
    /// "typing-extensions"; egg names pass through twice, which leaves them unchanged.
    /// </summary>
    public static string NormalizePackageName(string raw)
    {
        return raw.Trim().Replace("_", "-").ToLowerInvariant();
    }
}

using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

/// <summary>
/// A set of file name globs (* and ?), each given alone or in a comma-separated list; a path matches
/// when its file name matches any of them, ignoring case.
/// </summary>
public sealed class ScanFilePattern
{
    private readonly List<Regex> _patterns = [];

    public ScanFilePattern(params string[] patterns)
    {
        foreach (var glob in patterns.SelectMany(p => p.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
        {
            _patterns.Add(new Regex("^" + Regex.Escape(glob).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase));
        }
    }

    public void AppendPatterns(ScanFilePattern other) => _patterns.AddRange(other._patterns);

    public bool IsMatchingAnyPattern(string path)
    {
        var fileName = Path.GetFileName(path);
        return _patterns.Any(p => p.IsMatch(fileName));
    }
}

/*
 * Gathers pip options from requirement-file lines: index URLs, extra index URLs, constraint files
 * or URLs, and a trusted host. Each candidate is checked before it is kept. A URL must be a
 * well-formed absolute URI that answers a HEAD request. A local constraint path must exist and sit
 * inside the parent of the requirement file's folder. The collected values live in this instance
 * across calls. Call the three Update methods for each line, then GetOptions to render everything
 * as one command-line fragment.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;

namespace Peldera.SourceResolver.Uv.CommandExecution;

/// <summary>
/// Accumulates pip options found in requirement files across calls; later matches overwrite
/// single-valued options, and extra indexes and constraints build up.
/// </summary>
internal sealed class RequirementFileFlagCollector : IRequirementFileFlagCollector
{
    /// <summary>
    /// The value group takes the rest of the line after the flag and its whitespace, and it is
    /// trimmed afterwards.
    /// </summary>
    private const string IndexOptionsRegexFormat = @"(?<flag>-i|--index-url|--extra-index-url)\s+(?<value>.*)";
    /// <summary>
    /// The delimiter group captures zero or more quote characters, and the backreference requires
    /// the same ones after the value. For example, -c "my file.txt" yields the value my file.txt
    /// with its space kept.
    /// </summary>
    private const string ConstraintsOptionsRegexFormat = @"(?<flag>-c|--constraint)\s+(?<delimeter>[""']*)(?<value>[^""']*)\k<delimeter>";
    private const string GeneralOptionsRegexFormat = @"(?<flag>--trusted-host)\s+(?<value>.*)";
    private readonly IRestClient _restClient;
    private readonly IFileSystem _fileSystem;

    private IList<string> Constraints { get; }
    private IList<string> ExtraIndexUrls { get; }
    private string IndexUrl { get; set; }
    private string TrustedHost { get; set; }

    public RequirementFileFlagCollector(
        IRestClient restClient,
        IFileSystem fileSystem
        )
    {
        Constraints = new List<string>();
        ExtraIndexUrls = new List<string>();
        _restClient = restClient;
        _fileSystem = fileSystem;
    }

    public async Task UpdateIndexOptions(string requirementLine)
    {
        var regex = new Regex(IndexOptionsRegexFormat);

        foreach (Match match in regex.Matches(requirementLine))
        {
            var flag = match.Groups["flag"].Value;
            var value = match.Groups["value"].Value.Trim();
            // Only well-formed absolute URLs are probed over the network. From the probe on, the
            // flag also means "unreachable".
            var urlIsInvalid = !Uri.IsWellFormedUriString(value, UriKind.Absolute);

            if (!urlIsInvalid)
            {
                urlIsInvalid = await _restClient.UrlIsUnreachable(value, Method.Head);
            }

            if (urlIsInvalid) continue;

            switch (flag)
            {
                case "-i":
                case "--index-url":
                    // -i and --index-url share one slot, so the last valid one wins.
                    IndexUrl = value;
                    break;
                case "--extra-index-url":
                    // Extra indexes accumulate in the order found, and repeated URLs are kept.
                    ExtraIndexUrls.Add(value);
                    break;
            }
        }
    }

    public async Task UpdateInstallOptions(string directoryName, string requirementLine)
    {
        var regex = new Regex(ConstraintsOptionsRegexFormat);

        foreach (Match match in regex.Matches(requirementLine))
        {
            var flag = match.Groups["flag"].Value;
            var value = match.Groups["value"].Value.Trim();

            if (!Uri.IsWellFormedUriString(value, UriKind.Absolute))
            {
                // The allowed root is the parent of the requirement file's folder, so a constraint
                // may reach one level up but no further.
                var rootDirectory = _fileSystem.Path.GetFullPath(_fileSystem.Path.Combine(directoryName, ".."));

                // The trailing separator stops a sibling such as /repo2 from passing a prefix
                // check against /repo.
                var rootDirectoryNormalized = rootDirectory.EndsWith(_fileSystem.Path.DirectorySeparatorChar)
                    ? rootDirectory
                    : $"{rootDirectory}{_fileSystem.Path.DirectorySeparatorChar}";

                // Relative paths resolve against the requirement file's folder, not the process
                // working directory. An absolute path stays absolute.
                value = _fileSystem.Path.GetFullPath(value, directoryName);

                // For example, with directoryName /repo/app, ../shared/c.txt becomes
                // /repo/shared/c.txt and passes, while ../../etc/c.txt becomes /etc/c.txt and is
                // dropped.
                if (!value.StartsWith(rootDirectoryNormalized, StringComparison.OrdinalIgnoreCase) ||
                    !_fileSystem.File.Exists(value))
                {
                    continue;
                }

                // The path is stored relative to the requirement file's folder, e.g.
                // ../shared/c.txt.
                value = _fileSystem.Path.GetRelativePath(directoryName, value);
            }
            else if (await _restClient.UrlIsUnreachable(value, Method.Head))
            {
                continue;
            }

            switch (flag)
            {
                case "-c":
                case "--constraint":
                    Constraints.Add(value);
                    break;
            }
        }
    }

    public void UpdateGeneralOptions(string requirementLine)
    {
        var regex = new Regex(GeneralOptionsRegexFormat);

        foreach (Match match in regex.Matches(requirementLine))
        {
            var flag = match.Groups["flag"].Value;
            var value = match.Groups["value"].Value.Trim();

            // Values whose host-name type is Unknown are ignored.
            var hostNameType = Uri.CheckHostName(value);

            if (hostNameType != UriHostNameType.Unknown)
            {
                // Only one trusted host is held, and a later valid match replaces it.
                TrustedHost = flag switch
                {
                    "--trusted-host" => value,
                    _ => TrustedHost
                };
            }
        }
    }

    public string GetOptions()
    {
        var indexOption = string.IsNullOrEmpty(IndexUrl) ? string.Empty : "--index-url " + IndexUrl;
        var trustedHostOption = string.IsNullOrEmpty(TrustedHost) ? string.Empty : "--trusted-host " + TrustedHost;
        var extraIndexOption = string.Join(' ', ExtraIndexUrls.Select(url => "--extra-index-url " + url));
        // The running string is trimmed at each step so no leading space remains before the first
        // "--constraint". Each path is single-quoted so the shell keeps one with spaces whole.
        var constraints = Constraints.Aggregate(string.Empty,
            (current, constraint) => (current + " --constraint '" + constraint + "'").Trim());

        // Only the ends are trimmed. With just an index URL and one constraint, the two empty
        // middle parts leave three spaces between --index-url ... and --constraint '...'.
        return $"{indexOption} {extraIndexOption} {trustedHostOption} {constraints}".Trim();
    }
}

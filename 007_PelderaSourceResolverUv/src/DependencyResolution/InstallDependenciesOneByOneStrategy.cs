/*
 * Installs a requirements file one requirement at a time so that a failing entry does not stop the
 * rest, then reports which entries failed. TryInstall strips comments and markers from each line,
 * passes index, constraint and trusted-host lines to the shared flag collector, and maps each
 * quoted requirement to the collector's options. That map goes to the executor's script command.
 * On a PackageManagerException, success lines are counted from the output and each error line is
 * parsed into a potentially private Package. The strategy is offered only when partial results are
 * requested.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.Models;
using Peldera.SourceResolver.Uv.Parsers;
using MoreLinq;

namespace Peldera.SourceResolver.Uv.DependencyResolution;

internal sealed class InstallDependenciesOneByOneStrategy : IInstallPipDependenciesStrategy
{
    private static readonly Regex EggMatch = new(
        @"git[^@]+@(?<version>[^#&]+)[#&]+egg=(?<name>[A-Za-z0-9._\-]+)",
        RegexOptions.Compiled);

    private readonly CancellationTokenContext _cancellationToken;

    /// <summary>
    /// There are two alternatives. The first is 'name==version' or 'name@url', with optional
    /// spaces, e.g. '  requests == 2.31.0' gives requests and 2.31.0. The second is a bare name
    /// filling the line, e.g. 'flask', which leaves the version group unmatched.
    /// </summary>
    private readonly Regex _dependencyExtractor =
        new("(?<=^\\s*)(?<package>[^\\s\"=@]+)\\s*(?<separator>={2}|@)\\s*(?<version>.*)|^(?<package>[^\\s\"=@]+)$",
            RegexOptions.Compiled);

    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IRequirementFileFlagCollector _requirementFileFlagCollector;
    private readonly IScanArguments _scanArguments;

    public InstallDependenciesOneByOneStrategy(IRequirementFileFlagCollector requirementFileFlagCollector,
        ICancellationTokenProvider cancellationTokenProvider, IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IExtendedLogger logger, IEmbeddedResourceProvider embeddedResourceProvider)
    {
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _requirementFileFlagCollector = requirementFileFlagCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// RequirementsResolution orders strategies ascending, so this strategy is tried after the
    /// priority-0 full install, and only if that install did not succeed.
    /// </summary>
    public int Priority => 1;


    public bool CanInstall()
    {
        return _scanArguments.ShouldResolvePartialResults;
    }

    public async Task<InstallationResultDto> TryInstall(string venvPath, string baseDirectory,
        string manifestFilePath, string additionalParameters,
        IUvCommandExecutor commandExecutor, IDictionary<string, string> proxyEnvVars)
    {
        var fileContent =
            await _fileSystem.File.ReadAllLinesAsync(manifestFilePath, _cancellationToken.ScanCombinedCancellationToken);
        var potentialPrivate = new List<Package>();

        var directoryName = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
        var options = new Dictionary<string, string>();
        // Flag lines are fed to the collector as they appear. The options for a requirement are
        // therefore read only after every earlier flag line has been processed.
        foreach (var l in fileContent)
        {
            if (string.IsNullOrWhiteSpace(l) || l.TrimStart().StartsWith('#'))
            {
                continue;
            }

            // Only a '#' preceded by whitespace starts an inline comment, so URL fragments such as
            // '#egg=' survive. Everything from the first ';' is then dropped.
            var noComment = RemoveComments(l);
            var lineWithoutMarker = RemoveMarkers(noComment);
            if (await IsAdditionalOption(directoryName, lineWithoutMarker))
            {
                continue;
            }

            var requirementId = GetRequirementId(directoryName, lineWithoutMarker);
            var requirementOptions = _requirementFileFlagCollector.GetOptions();
            // TryAdd keeps the first occurrence, so a repeated requirement keeps the options
            // captured at its first line.
            options.TryAdd(requirementId, requirementOptions);
        }

        try
        {
            await commandExecutor.ExecuteScriptCommand(proxyEnvVars, options, additionalParameters,
                directoryName, venvPath, _cancellationToken.ScanCombinedCancellationToken);
        }
        catch (PackageManagerException e)
        {
            var installedDependencies = GetInstalledDependencies(e.Output);
            // Every non-blank error line except the exit-code trailer is treated as one failed
            // requirement. Lines that fit no pattern are only logged.
            GetFailedDependencies(e.Error)
                .ForEach(failedDependency =>
                {
                    _logger.Debug(
                        $"Cannot install the package specified by '{failedDependency}' at {manifestFilePath} due to an error.");
                    AddPotentialPrivate(potentialPrivate, failedDependency);
                });

            // A result counts as useful if there is one success line or one parsed failure. With
            // neither, the result is a failure that carries the exception.
            if (installedDependencies == 0 && potentialPrivate.Count == 0)
            {
                _logger.Debug("Could not resolve any dependency for file: " + manifestFilePath);
                return new InstallationResultDto(
                    true,
                    new List<Package>())
                {
                    IsSuccess = false, Exception = e
                };
            }

            return new InstallationResultDto(
                true,
                potentialPrivate)
            {
                IsSuccess = true, Exception = e
            };
        }

        return new InstallationResultDto(
            true,
            new List<Package>())
        {
            IsSuccess = true, Exception = null
        };
    }

    private static int GetInstalledDependencies(string pipInstallOutput)
    {
        // This counts lines, not packages: one 'Successfully installed a b c' line counts as 1.
        return pipInstallOutput.Split(Environment.NewLine)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Count(s => s.StartsWith("Successfully installed"));
    }

    private static IEnumerable<string> GetFailedDependencies(string pipInstallOutputError)
    {
        return pipInstallOutputError.Split(Environment.NewLine)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Where(s => !s.StartsWith("command terminated with exit code"));
    }

    private static string RemoveComments(string inputValue)
    {
        // For example, 'requests==2.31 # pinned' becomes 'requests==2.31'.
        return Regex.Replace(inputValue, "\\s#.*", string.Empty).Trim();
    }

    private string RemoveMarkers(string inputValue)
    {
        // For example, 'pywin32==306; sys_platform == "win32"' becomes 'pywin32==306'.
        return Regex.Replace(inputValue, ";.*", string.Empty).Trim();
    }

    private async Task<bool> IsAdditionalOption(string directoryName, string line)
    {
        // Nested '-r' includes are skipped and not followed.
        if (line.StartsWith("-r"))
        {
            return true;
        }

        if (line.StartsWith("-i") || line.StartsWith("--index-url") ||
            line.StartsWith("--extra-index-url"))
        {
            await _requirementFileFlagCollector.UpdateIndexOptions(line);
            return true;
        }

        if (line.StartsWith("-c") || line.StartsWith("--constraint"))
        {
            await _requirementFileFlagCollector.UpdateInstallOptions(directoryName, line);
            return true;
        }

        if (line.StartsWith("--trusted-host"))
        {
            _requirementFileFlagCollector.UpdateGeneralOptions(line);
            return true;
        }

        return false;
    }

    private string GetRequirementId(string directoryName, string line)
    {
        // Editable lines keep their '-e' prefix. Every key is wrapped in double quotes, each
        // preceded by a backslash.
        return line.StartsWith("-e")
            ? $"\\\"{line}\\\""
            : $"\\\"{IsLocal(line, directoryName)}\\\"";
    }

    private string IsLocal(string line, string directoryName)
    {
        // Only archive paths are rewritten. For example, 'dist/pkg.whl' in folder 'app' is
        // combined to 'app/dist/pkg.whl' and then made relative to 'app' again.
        return EndsWithZip(line)
            ? _fileSystem.Path.GetRelativePath(directoryName,
                _fileSystem.Path.Combine(directoryName, line))
            : line;
    }

    private static bool EndsWithZip(string file)
    {
        return file.EndsWith(".whl") || file.EndsWith(".tar.gz") || file.EndsWith(".zip");
    }


    /// <summary>
    /// Parses the package information from a PIP print.
    /// </summary>
    /// <param name="dependencyId"> Supported formats are:
    /// Full package definition <b>"pip==18.1"</b><br/>
    /// Full package with no-space definition: <b>"pip==18.1"</b><br/>
    /// </param>
    private Package ParsePackage(string dependencyId)
    {
        string packageName, packageVersion;
        // Egg references are tried first because the general pattern would split at '@' and take
        // the URL as the package name.
        var eggMatch = EggMatch.Match(dependencyId);
        if (eggMatch.Success)
        {
            packageName = eggMatch.Groups["name"].Value;
            packageVersion = eggMatch.Groups["version"].Value;
        }
        else
        {
            var regexMatch = _dependencyExtractor.Match(dependencyId);
            packageName = regexMatch.Groups["package"].Value;
            // A bare name gets the version 'latest'.
            packageVersion = regexMatch.Groups["version"].Success ? regexMatch.Groups["version"].Value : "latest";
        }

        return new Package(
            UvRequirementsParser.NormalizePackageName(packageName),
            packageVersion);
    }

    private void AddPotentialPrivate(ICollection<Package> potentialPrivate, string requirementId)
    {
        if (_dependencyExtractor.IsMatch(requirementId))
        {
            potentialPrivate.Add(ParsePackage(requirementId));
        }
        else
        {
            _logger.Info("Could not process dependency version correctly: \"" + requirementId + '"');
        }
    }
}

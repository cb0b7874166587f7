/*
 * Sets up pip installation of a requirements file for partial results. It reads the file line by
 * line, skips blank and comment lines, and strips inline comments and markers. Option lines go to
 * the flag collector. Every other line becomes a quoted requirement paired with the collector's
 * current options. The resulting map is passed to the executor's script command in one call. If
 * that call throws a PackageManagerException, it counts the successful installs in the output and
 * sorts each error line into a resolved local wheel or a potential private package.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;

using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Parsers;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

using MoreLinq;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class InstallDependenciesOneByOneStrategy : IInstallPipDependenciesStrategy
{
    private readonly IRequirementFileFlagCollector _requirementFileFlagCollector;
    private readonly CancellationTokenContext _cancellationToken;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    
    /// <summary>
    /// Matches either "name==version" or "name@url" starting after leading whitespace, capturing
    /// package and version, or a whole line that is a bare name. Example: "requests==2.31.0" gives
    /// package "requests" and version "2.31.0"; "flask" gives package "flask" with no version
    /// group. "requests&gt;=2" matches neither branch, because '=' is excluded from the name and
    /// the separator must be "==" or "@".
    /// </summary>
    private readonly Regex _dependencyExtractor =
        new Regex(
            @"(?<=^\s*)(?<package>[^\s""=@]+)\s*(?<separator>={2}|@)\s*(?<version>.*)|^(?<package>[^\s""=@]+)$",
            RegexOptions.Compiled);

    public InstallDependenciesOneByOneStrategy(
        IRequirementFileFlagCollector requirementFileFlagCollector,
        ICancellationTokenProvider cancellationTokenProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IEmbeddedResourceProvider embeddedResourceProvider)
    {
        // The scan cancellation context and scan arguments are fetched once here and reused for
        // every call.
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _requirementFileFlagCollector = requirementFileFlagCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// RequirementsResolution tries strategies in ascending priority, so this one runs after the
    /// priority-0 full install and only if that install failed.
    /// </summary>
    public int Priority => 1;

    public bool CanInstall()
    {
        // The strategy is eligible only when the scan arguments ask for partial results.
        return _scanArguments.ShouldResolvePartialResults;
    }

    public async Task<InstallationResultDto> TryInstall(
        string venvPath,
        string baseDirectory,
        string manifestFilePath,
        string additionalParameters,
        IPipCommandExecutor commandExecutor,
        IDictionary<string, string> proxyEnvVars)
    {
        // Install one by one, line by line.
        var fileLines = await _fileSystem.File
            .ReadAllLinesAsync(manifestFilePath, _cancellationToken.ScanCombinedCancellationToken);

        var potentialPrivate = new List<Package>();
        var resolvedLocalWheels = new List<ResolvedLocalWheel>();
        var localWheelCandidates = new List<LocalWheelCandidate>();
        // This is empty when the manifest path has no directory part. It is used as the working
        // directory, as the base for constraint options, and for relative archive paths.
        var directoryName = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
        // Keys are the quoted requirement strings, and TryAdd keeps the first occurrence of a
        // duplicated line.
        var directCommandsAndPackages = new Dictionary<string, string>();
        foreach (var line in fileLines)
        {
            // Empty lines or commented lines
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            // Comments are stripped before markers. Example: "requests==2.0 ; python_version<'3.8'
            // # pin" becomes "requests==2.0 ; python_version<'3.8'", then "requests==2.0".
            var formattedLine = RemoveComments(line);
            formattedLine = RemoveMarkers(formattedLine);

            // Option lines are absorbed here and never reach the requirement map.
            if (await IsAdditionalOption(directoryName, formattedLine))
            {
                continue;
            }

            if (IsLocalWheelReference(formattedLine))
            {
                // A wheel line is remembered by its full text and file name so that a later
                // failure line can be matched back to it. It is still added to the map below.
                localWheelCandidates.Add(new LocalWheelCandidate(formattedLine, _fileSystem.Path.GetFileName(formattedLine)));
            }

            var requirementId = GetRequirementId(directoryName, formattedLine);
            // This is read for each requirement, after any option lines above it have been passed
            // to the collector.
            var combinedValue = _requirementFileFlagCollector.GetOptions();
            directCommandsAndPackages.TryAdd(requirementId, combinedValue);
        }

        try
        {
            await commandExecutor.ExecuteScriptCommand(
                proxyEnvVars,
                directCommandsAndPackages,
                additionalParameters,
                directoryName,
                venvPath,
                _cancellationToken.ScanCombinedCancellationToken);
        }
        catch (PackageManagerException e)
        {
            // The output and error text of the failed command drive the partial result.
            var installedDependenciesCount = GetInstalledDependencies(e.Output);
            var failedDependencies = GetFailedDependencies(e.Error);
            // A failure line that names a known wheel file takes precedence; only unmatched lines
            // are parsed as potential private packages.
            failedDependencies.ForEach(failedDependency =>
            {
                _logger.Debug($"Cannot install the package specified by '{failedDependency}' at {manifestFilePath} due to an error.");
                if (TryResolveLocalWheel(failedDependency, localWheelCandidates, resolvedLocalWheels, potentialPrivate))
                {
                    return;
                }
                AddPotentialPrivate(potentialPrivate, failedDependency);
            });

            // With nothing installed and nothing classified, the result is a failure carrying the
            // exception, which RequirementsResolution rethrows.
            if (installedDependenciesCount == 0 && potentialPrivate.Count == 0 && resolvedLocalWheels.Count == 0)
            {
                _logger.Debug("Could not resolve any dependency for file: " + manifestFilePath);
                return new InstallationResultDto(true, new List<Package>()) { IsSuccess = false, Exception = e};
            }
        
            // Anything recovered makes this a success, even though the exception is still
            // attached.
            return new InstallationResultDto(true, potentialPrivate, resolvedLocalWheels) { IsSuccess = true, Exception = e };
        }

        return new InstallationResultDto(true, new List<Package>()) { IsSuccess = true };
    }
    
    private static int GetInstalledDependencies(string pipInstallOutput)
    {
        // Counts the non-blank lines starting with "Successfully installed" and halves the count
        // with integer division. For example, 5 such lines give 2 and 1 line gives 0.
        return pipInstallOutput
            .Split(Environment.NewLine, StringSplitOptions.None)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Count(s => s.StartsWith("Successfully installed")) / 2;
    }

    private static IEnumerable<string> GetFailedDependencies(string pipInstallOutputError)
    {
        // Every non-blank error line except the exit-code trailer is treated as one failed
        // dependency entry.
        return pipInstallOutputError
            .Split(Environment.NewLine, StringSplitOptions.None)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Where(s => !s.StartsWith("command terminated with exit code"));
    }

    private static string RemoveComments(string inputValue)
    {
        return Regex.Replace(inputValue, @"\s#.*", string.Empty).Trim();
    }

    private string RemoveMarkers(string inputValue)
    {
        // Drops everything from the first ';', which removes environment markers such as ";
        // python_version<'3.8'".
        return Regex.Replace(inputValue, @";.*", string.Empty).Trim();
    }

    private async Task<bool> IsAdditionalOption(string directoryName, string line)
    {
        // Nested "-r" files are skipped rather than followed. These prefix checks run in order, so
        // "-r" wins over the later tests.
        if (line.StartsWith("-r"))
        {
            return true;
        }
    
        if (line.StartsWith("-i") || line.StartsWith("--index-url") || line.StartsWith("--extra-index-url"))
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
        // Editable lines are kept verbatim. Both branches wrap the value in backslash-escaped
        // quotes, so "requests" becomes \"requests\".
        if (line.StartsWith("-e"))
        {
            return $"\\\"{line}\\\"";
        }

        return $"\\\"{IsLocal(line, directoryName)}\\\"";
    }
    
    private string IsLocal(string line, string directoryName)
    {
        var path = line;
        // Only values ending in .whl, .tar.gz or .zip are treated as local archives; every other
        // line passes through unchanged.
        if (!EndsWithZip(path))
        {
            return path;
        }

        directoryName ??= string.Empty;
        // If directoryName is empty, i.e., if pipfile is located in same directory as the file
        // we give a value that's interpreted as the same directory.
        var fromPath = string.IsNullOrEmpty(directoryName) ? "." : directoryName;

        var combinedPath = _fileSystem.Path.Combine(directoryName, path);

        return _fileSystem.Path.GetRelativePath(fromPath, combinedPath);
    }

    private Package ParsePackage(string dependencyId)
    {
        string version;
        string id;
        Match match = EggMatch.Match(dependencyId);
        if (match.Success)
        {
            id = match.Groups["name"].Value;
            version = match.Groups["version"].Value;
        }
        else
        {
            Match dependencyMatch = _dependencyExtractor.Match(dependencyId);
            id = dependencyMatch.Groups["package"].Value;
            // A bare name has no version group, so it is recorded as "latest". The name is
            // normalized in both branches.
            version = dependencyMatch.Groups["version"].Success ? dependencyMatch.Groups["version"].Value : "latest";
        }

        return new Package(PipRequirementsParser.NormalizePackageName(id), version);
    }

    private static readonly Regex EggMatch = new Regex(
        @"git[^@]+@(?<version>[^#&]+)[#&]+egg=(?<name>[A-Za-z0-9._\-]+)",
        RegexOptions.Compiled);
    
    private void AddPotentialPrivate(ICollection<Package> potentialPrivate, string requirementId)
    {
        // Check if is a valid dependency
        if (_dependencyExtractor.IsMatch(requirementId))
        {
            potentialPrivate.Add(ParsePackage(requirementId));
        }
        else
        {
            _logger.Info($"Could not process dependency version correctly: \"{requirementId}\"");
        }
    }

    private bool TryResolveLocalWheel(
        string failedDependency,
        IReadOnlyCollection<LocalWheelCandidate> candidates,
        ICollection<ResolvedLocalWheel> resolvedLocalWheels,
        ICollection<Package> potentialPrivate)
    {
        // Picks the first candidate whose file name appears anywhere in the failure line, ignoring
        // case.
        var candidate = candidates.FirstOrDefault(candidate =>
            failedDependency.Contains(candidate.Filename, StringComparison.OrdinalIgnoreCase));
        if (candidate == null)
        {
            return false;
        }

        if (PipWheelFilenameParser.TryParse(candidate.Filename, out var name, out var version))
        {
            resolvedLocalWheels.Add(new ResolvedLocalWheel(name, version, candidate.OriginalLine));
        }
        else
        {
            _logger.Info($"Could not parse local wheel filename, classifying as private: \"{candidate.Filename}\"");
            // The method still returns true here, so an unparseable wheel is recorded under its
            // raw file name instead of going through ParsePackage.
            potentialPrivate.Add(new Package(candidate.Filename, "latest"));
        }

        return true;
    }

    private static bool EndsWithZip(string file)
    {
        // This comparison is case-sensitive, unlike the ".whl" test in IsLocalWheelReference.
        return file.EndsWith(".whl") || file.EndsWith(".tar.gz") || file.EndsWith(".zip");
    }

    private static bool IsLocalWheelReference(string line)
    {
        var separatorIndex = line.LastIndexOf('@');
        var urlPart = separatorIndex >= 0 ? line[(separatorIndex + 1)..] : line;
        return urlPart.EndsWith(".whl", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record LocalWheelCandidate(string OriginalLine, string Filename);
}

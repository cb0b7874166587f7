/*
 * Resolves a requirements-style file without running pip. It reads the file line by line and keeps
 * only pinned name==version entries as direct dependencies. Each line loses its spaces, its
 * backslashes and its first bracketed extras, and everything from "#", ";" or "--" onward is cut
 * off before the line is split on "==". The shared resolution service is reset and marked
 * successful before reading, collects each dependency, and is ended to produce the results. An
 * exception while reading marks the service as an internal error, but resolution still ends
 * normally.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.QuickResolution;

internal sealed class PipQuickRequirementsDependencyResolver(
    IFileSystem fileSystem,
    IDependencyResolutionService dependencyResolutionService,
    IExecutionTimeCollector executionTimeCollector,
    IExtendedLogger logger) : IDependencyResolver
{
    private const string CommentMarker = "#";
    private const string EndColon = ";";
    /// <summary>
    /// This cuts off options such as "--hash=..." that follow a pin, and it empties continuation
    /// lines that hold only such options.
    /// </summary>
    private const string HashMarker = "--";
    
    /// <summary>
    /// Names may contain only letters, digits, '.', '_' and '-'.
    /// </summary>
    private static readonly Regex ValidNameRegex = new("^[a-zA-Z0-9._-]+$", RegexOptions.Compiled);
    // "+" starts a local version label, as in "1.0+cpu".
    private static readonly Regex ValidVersionRegex = new("^[a-zA-Z0-9._+-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Runs Resolve under the execution-time collector, tagged with the file path and "Pip".
    /// </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions f)
        => executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            func: () => Resolve(baseDirectory, relativeFilePath),
            resolverName: "DependencyResolver",
            fileName: relativeFilePath,
            packageManagerName: "Pip",
            ignoreStatisticsFile: false);

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
        string baseDirectory, string relativeFilePath)
    {
        // The service lives as long as this resolver, so it is reset on each call to drop any
        // earlier file's dependencies.
        SetupDependencyResolutionService(relativeFilePath);

        try
        {
            string absolutePath = fileSystem.Path.Combine(baseDirectory, relativeFilePath);

            await using var fileStream = fileSystem.FileStream.New(
                absolutePath, FileMode.Open, FileAccess.Read);
            using var reader = new StreamReader(fileStream);

            while (await reader.ReadLineAsync() is { } rawLine)
            {
                // Spaces are removed first, so "requests == 2.0" becomes "requests==2.0".
                var line = rawLine
                    .Replace(" ", "")
                    .Replace("\\", "");

                line = RemoveExtras(line);
                // Example: "requests[security]==2.0;python_version>'3'#pin" loses "[security]",
                // then "#pin", then the marker after ";", and leaves "requests==2.0".
                line = RStripByKey(line, CommentMarker);
                line = RStripByKey(line, EndColon);
                line = RStripByKey(line, HashMarker);

                var parts = line.Split(
                    "==", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                // Lines with no "==", such as ranges, options or blank lines, are skipped
                // silently. So are lines with an empty side, since "==2.0" splits into a single
                // part.
                if (parts.Length != 2) continue;

                if (NameOrVersionIsInvalid(parts))
                {
                    logger.Warning("Could not resolve dependency due to invalid name or version: " + line);
                    continue;
                }

                // Every kept entry is direct and non-development.
                dependencyResolutionService.AddDependency(CreateDependency(parts));
            }
        }
        catch (Exception ex)
        {
            // This also catches a missing file. Dependencies added before the failure stay in the
            // service and are still returned.
            logger.Error("Error while resolving dependencies for file: " + relativeFilePath, ex);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InternalError);
        }

        return dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private static ResolvedDependencyV2 CreateDependency(string[] parts) => new(
        id: Guid.NewGuid(),
        name: parts[0],
        version: parts[1],
        isDirect: true,
        isDevelopment: false,
        type: ResolvingModuleType.Location);

    /// <summary>
    /// The line is cut at the first occurrence of the key, and trailing whitespace is trimmed.
    /// </summary>
    private static string RStripByKey(string line, string key)
    {
        var idx = line.IndexOf(key, StringComparison.InvariantCultureIgnoreCase);
        if (idx >= 0) line = line[..idx].TrimEnd();
        return line;
    }

    /// <summary>
    /// Removes only the span from the first "[" to the first "]". When there is no "]", IndexOf's
    /// -1 plus one gives 0, which fails endIdx &gt; startIdx, so the line is left unchanged. A "]"
    /// placed before the "[" also leaves the line unchanged.
    /// </summary>
    private static string RemoveExtras(string line)
    {
        var startIdx = line.IndexOf("[", StringComparison.InvariantCultureIgnoreCase);
        var endIdx = line.IndexOf("]", StringComparison.InvariantCultureIgnoreCase) + "]".Length;

        if (startIdx != -1 && endIdx != -1 && endIdx > startIdx)
            line = line[..startIdx] + line[endIdx..];

        return line;
    }

    private static bool NameOrVersionIsInvalid(string[] parts)
        => !IsValidName(parts[0]) || !IsValidVersion(parts[1]);

    private static bool IsValidName(string name) => ValidNameRegex.IsMatch(name);

    private static bool IsValidVersion(string version) => ValidVersionRegex.IsMatch(version);

    /// <summary>
    /// The reset comes first, so the file, module type and status set after it are not cleared.
    /// </summary>
    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        dependencyResolutionService.ResetDependencyResolution();
        dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Location);
        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
    }
}

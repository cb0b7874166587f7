/*
 * Builds the per-file resolution configuration for pip. Files matching the pip requirements scan
 * pattern, or the scan arguments' "pip" additional patterns, are selected. Every file these pull
 * in through "-r" lines is then followed recursively and added once. Each selected file is mapped
 * to PipRequirementsDependencyResolver with no Python versions and the default execution
 * environment. The setup-tools step yields nothing in the base class but is virtual, so a subclass
 * can add more files; both lists are stored for the scan before the configuration is returned.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using Peldera.SourceResolver.Uv;

namespace Peldera.SourceResolver.Pip;

public sealed record PythonVersion(string Version);

/// <summary>
/// Names the resolver for a pip manifest; the Python versions to try come first to last.
/// </summary>
internal sealed class PipResolveOptions(string dependencyResolver, bool fileShouldNotBeResolved = false)
    : ResolveOptions(DependencyType.Pip, dependencyResolver)
{
    /// <summary>
    /// Settable after construction; ConfigurationFactory passes false here for every requirements
    /// file.
    /// </summary>
    public bool FileShouldNotBeResolved { get; set; } = fileShouldNotBeResolved;

    /// <summary>
    /// Empty unless set; the requirements files selected here always get an empty list.
    /// </summary>
    public IEnumerable<PythonVersion?> VersionsByPriority { get; init; } = [];
}

/// <summary>
/// Picks the requirements files (the scan patterns, the "pip" additional manifest patterns, and
/// the files they reference with -r) for pip, and stores every file it selected for the scan.
/// </summary>
internal abstract class PipResolveOptionsAnalyzerBase(
    IFileSystem fileSystem,
    IExecutionTimeCollector executionTimeCollector,
    IScanArgumentsProvider scanArgumentsProvider,
    IStoreScanFiles storeScanFiles,
    IExtendedLogger logger,
    ICancellationTokenProvider cancellationTokenProvider,
    IFeatureFlagsProvider featureFlagsProvider) : IResolveOptionsAnalyzer
{
    private const string PipRecursiveFileOption = "-r";
    /// <summary>
    /// The scan arguments and cancellation token are fetched once at construction and shared by
    /// every call on this instance.
    /// </summary>
    private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();
    private readonly CancellationTokenContext _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();

    public abstract bool IsQuickAnalyzer { get; }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory) =>
        executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths.ToList(), baseDirectory),
            "ResolveOptionsAnalyzerPM", new Dictionary<string, string> { { "PackageManager", "Pip" } });

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IReadOnlyCollection<string> relativeFilePaths, string baseDirectory)
    {
        var configuration = new DependencyResolutionConfiguration();
        var requirementsFiles = await GenerateRequirementsResolveOptions(configuration, relativeFilePaths,
            _scanArguments, baseDirectory, ExecutionEnvironment.Default);
        var setupToolsFiles = await GenerateSetupToolsResolveOptions(configuration, relativeFilePaths,
            _scanArguments, baseDirectory, ExecutionEnvironment.Default);

        await storeScanFiles.Store(baseDirectory, _scanArguments, requirementsFiles.Concat(setupToolsFiles));
        return configuration;
    }

    private async Task<IEnumerable<string>> GenerateRequirementsResolveOptions(DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths, IScanArguments scanArguments, string baseDirectory,
        ExecutionEnvironment executionEnvironment)
    {
        var scanFilePattern = new ScanFilePattern();
        scanFilePattern.AppendPatterns(Constants.PipRequirementsScanPattern);
        if (scanArguments.AdditionalManifestPatterns.TryGetValue(nameof(Pip).ToLower(), out var additionalPatterns))
        {
            scanFilePattern.AppendPatterns(new ScanFilePattern(string.Join(",", additionalPatterns)));
        }

        var matchingFiles = relativeFilePaths.Where(scanFilePattern.IsMatchingAnyPattern).ToList();
        var referencedFiles = new List<string>();
        // Files are read one at a time. The same referencedFiles list is shared across them, so a
        // file referenced from two matches is added once.
        foreach (var file in matchingFiles)
        {
            await AddReferencedFiles(file, baseDirectory, referencedFiles);
        }

        // Directly matched files come first, in input order, and referenced ones already matched
        // are dropped. For example, matches [a, b] where a references b and c give [a, b, c].
        var selected = matchingFiles.Concat(referencedFiles.Distinct().Except(matchingFiles)).ToList();
        foreach (var file in selected)
        {
            // Selected holds no duplicates, so each file gets exactly one configuration.
            config.FileResolveConfigurations.Add(file, ConfigurationFactory(false,
                nameof(PipRequirementsDependencyResolver), [], executionEnvironment));
        }

        return selected;
    }

    /// <summary>
    /// No setup-tools manifests are resolved with pip.
    /// </summary>
    protected virtual Task<IEnumerable<string>> GenerateSetupToolsResolveOptions(
        DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths,
        IScanArguments scanArguments,
        string baseDirectory,
        ExecutionEnvironment executionEnvironment) => Task.FromResult(Enumerable.Empty<string>());

    protected virtual PipResolveOptions ConfigurationFactory(bool shouldBeIgnored, string dependencyResolver,
        IEnumerable<PythonVersion?> configuredPythonVersions, ExecutionEnvironment executionEnvironment)
        => new(dependencyResolver, shouldBeIgnored)
        {
            VersionsByPriority = configuredPythonVersions,
            ExecutionEnvironment = executionEnvironment,
        };

    /// <summary>
    /// Follows "-r file" lines, resolved against the referencing file's folder; files outside the
    /// base directory, or missing, are logged and skipped.
    /// </summary>
    private async Task AddReferencedFiles(string relativeFilePath, string baseDirectory, ICollection<string> found)
    {
        var content = await fileSystem.ReadFileAsync(fileSystem.Path.Combine(baseDirectory, relativeFilePath), logger,
            _cancellationToken.ScanCombinedCancellationToken);
        // Only lines whose first space-separated token is exactly "-r" count; "-rbase.txt" or
        // "--requirement base.txt" are skipped, and tokens after the file name are ignored.
        foreach (var parts in content.Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            if (parts.Length < 2 || parts[0] != PipRecursiveFileOption)
            {
                continue;
            }

            // This is the referencing file's folder; a file at the base root gives an empty
            // folder.
            var folder = fileSystem.Path.GetDirectoryName(relativeFilePath) ?? string.Empty;
            // Trim also drops a trailing "\r" from CRLF lines. Example: base /repo, file
            // app/req.txt and line "-r ../common/base.txt" resolve to /repo/common/base.txt, which
            // is relative common/base.txt.
            var fullPath = fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDirectory, folder, parts[1].Trim()));
            var relative = fileSystem.Path.GetRelativePath(fileSystem.Path.GetFullPath(baseDirectory), fullPath);
            // A target above the base gives a relative path starting with "..", and one on another
            // root gives a rooted path; both are skipped, as are files that don't exist.
            if (relative.StartsWith("..") || fileSystem.Path.IsPathRooted(relative) || !fileSystem.File.Exists(fullPath))
            {
                logger.Warning($"Referenced file is outside the base directory or missing: {parts[1]}", null,
                    new { relativeFilePath });
                continue;
            }

            // The Contains check stops cycles. If a references b and b references a, then a is
            // added while reading b, and reading a again finds b already present and stops.
            if (!found.Contains(relative))
            {
                found.Add(relative);
                await AddReferencedFiles(relative, baseDirectory, found);
            }
        }
    }
}

/// <summary>
/// The pip analyzer that runs pip on the requirements files it selects.
/// </summary>
internal sealed class PipResolveOptionsAnalyzer(
    IFileSystem fileSystem,
    IExecutionTimeCollector executionTimeCollector,
    IScanArgumentsProvider scanArgumentsProvider,
    IStoreScanFiles storeScanFiles,
    IExtendedLogger logger,
    ICancellationTokenProvider cancellationTokenProvider,
    IFeatureFlagsProvider featureFlagsProvider
) : PipResolveOptionsAnalyzerBase(fileSystem, executionTimeCollector,
    scanArgumentsProvider, storeScanFiles, logger, cancellationTokenProvider, featureFlagsProvider)
{
    public override bool IsQuickAnalyzer => false;
}

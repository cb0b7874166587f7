/*
 * Builds the dependency resolution configuration for uv by mapping each relevant file path to
 * UvResolveOptions, which name the resolver to run and whether the file is ignored. It handles
 * project pyproject.toml files, then requirements files with the files they pull in through -r
 * lines, then setuptools files, all with one shared execution environment. The whole pass is
 * timed, and the paths each step returns are then handed to the scan file store. With uv
 * resolution turned off in the scan arguments, no file matches, so the configuration is empty and
 * an empty list is stored.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;

namespace Peldera.SourceResolver.Uv;

internal abstract class UvResolveOptionsAnalyzerBase : IResolveOptionsAnalyzer
{
    /// <summary>
    /// Used as the parent directory of files that sit directly in the base directory.
    /// </summary>
    public const string RootConfigProjectPath = ".";
    private const string PipRecursiveFileOption = "-r";
    private const string PoetrySectionHeader = "[tool.poetry]";
    private const string SetuptoolsSectionHeader = "[tool.setuptools]";
    
    private readonly IFileSystem _fileSystem;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreScanFiles _storeScanFiles;
    private readonly CancellationTokenContext _cancellationToken;
    private readonly IExtendedLogger _logger;
    private readonly bool _useUvResolution;
    private readonly UvExecutionEnvironmentAnalyzer _executionEnvironmentAnalyzer;

    protected UvResolveOptionsAnalyzerBase(
        IFileSystem fileSystem,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreScanFiles storeScanFiles,
        IExtendedLogger logger,
        ICancellationTokenProvider cancellationTokenProvider,
        IFeatureFlagsProvider featureFlagsProvider)
    {
        _fileSystem = fileSystem;
        _executionTimeCollector = executionTimeCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeScanFiles = storeScanFiles;
        _logger = logger;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _useUvResolution = _scanArguments.UseUvResolution;
        _executionEnvironmentAnalyzer =
            new UvExecutionEnvironmentAnalyzer(_fileSystem, _logger, scanArgumentsProvider, featureFlagsProvider,
                cancellationTokenProvider);
    }

    public abstract bool IsQuickAnalyzer { get; }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        // The tag and the metric name mark this timing as the uv resolve options analysis.
        var tags = new Dictionary<string, string> { { "PackageManager", "Uv" } };

        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            tags);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var configuration = new DependencyResolutionConfiguration();
        // When partial results are requested, the first environment the analyzer reports applies
        // to every file; otherwise the default environment is used.
        var executionEnvironment = _scanArguments.ShouldResolvePartialResults
            ? (await _executionEnvironmentAnalyzer.GetExecutionEnvironment(relativeFilePaths, baseDirectory))
            .FirstOrDefault()
            : ExecutionEnvironment.Default;
        var projectFilesRelativePaths = await GenerateProjectResolveOptions(configuration, relativeFilePaths,
            baseDirectory, executionEnvironment);
        var requirementsFilesRelativePaths =
            await GenerateRequirementsResolveOptions(configuration, relativeFilePaths, _scanArguments, baseDirectory,
                executionEnvironment);
        var setupToolsRelativePaths = await GenerateSetupToolsResolveOptions(configuration, relativeFilePaths,
            _scanArguments, baseDirectory, executionEnvironment);
        // The store gets the paths returned by all three steps, including pyproject.toml files
        // that the setuptools step matched but did not register.
        var filesToStore = projectFilesRelativePaths.Concat(requirementsFilesRelativePaths)
            .Concat(setupToolsRelativePaths);
        
        await _storeScanFiles.Store(baseDirectory, _scanArguments, filesToStore);

        return configuration;
    }

    private async Task<IReadOnlyCollection<string>> GenerateProjectResolveOptions(
        DependencyResolutionConfiguration config, IEnumerable<string> relativeFilePaths, string baseDirectory,
        ExecutionEnvironment executionEnvironment)
    {
        // The flag sits inside the predicate, so when it is off the query yields nothing and no
        // file is read.
        var matchingFilesToResolve = relativeFilePaths
            .Where(p => _useUvResolution && p.EndsWith("pyproject.toml", StringComparison.InvariantCultureIgnoreCase));
        var projectFiles = new List<string>();

        foreach (var relativeFilePath in matchingFilesToResolve)
        {
            var linesInFile = await ReadPyProjectTomlLines(baseDirectory, relativeFilePath);

            // A pyproject.toml with neither a Poetry nor a setuptools section goes to the uv
            // project resolver. One with a setuptools section but no Poetry section is picked up
            // by the setuptools step instead, and one with a Poetry section is taken by neither.
            if (!HasTomlSection(linesInFile, PoetrySectionHeader) && !HasTomlSection(linesInFile, SetuptoolsSectionHeader))
            {
                AddToDependencyResolutionConfiguration(relativeFilePath, false, config, "UvProjectDependencyResolver", executionEnvironment);
                projectFiles.Add(relativeFilePath);
            }
        }

        return projectFiles;
    }

    private async Task<string[]> ReadPyProjectTomlLines(string baseDirectory, string relativeFilePath)
    {
        var fileName = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        var fileContent = await _fileSystem.ReadFileAsync(fileName, _logger,
            _cancellationToken.ScanCombinedCancellationToken);
        // Both Windows and Unix line endings split cleanly, and blank lines are dropped.
        var linesInFile = fileContent.Split(["\r\n", "\n", Environment.NewLine],
            StringSplitOptions.RemoveEmptyEntries);
        return linesInFile;
    }

    private static bool HasTomlSection(IEnumerable<string> linesInFile, string sectionHeader)
    {
        // The header, closing bracket included, must be a prefix of the trimmed line, so "
        // [tool.setuptools]" matches but "[tool.poetry.dependencies]" alone is not a Poetry
        // section.
        return linesInFile.Any(s => s.Trim().StartsWith(sectionHeader, StringComparison.OrdinalIgnoreCase));
    }

    protected async Task<IEnumerable<string>> GenerateRequirementsResolveOptions(DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths, IScanArguments scanArguments, string baseDirectory,
        ExecutionEnvironment executionEnvironment)
    {
        var scanFilePattern = new ScanFilePattern();
        scanFilePattern.AppendPatterns(Constants.PipRequirementsScanPattern);

        // Extra manifest patterns are looked up under the key "uv" and merged, joined by commas
        // into one pattern, with the built-in requirements patterns.
        var packageManagerAdditionalPatternsKey = "Uv".ToLower();
        if (scanArguments.AdditionalManifestPatterns.TryGetValue(packageManagerAdditionalPatternsKey,
                out var additionalPatterns))
        {
            var additionalPattern = new ScanFilePattern(string.Join(",", additionalPatterns));
            scanFilePattern.AppendPatterns(additionalPattern);
        }

        // This query is lazy and runs again each time it is enumerated below: in the loop, in the
        // Contains filter and in the returned concatenation.
        var matchingFiles = relativeFilePaths
            .Where(p => _useUvResolution && scanFilePattern.IsMatchingAnyPattern(p));
        var referencedFiles = new List<string>();

        foreach (var matchingFile in matchingFiles)
        {
            AddToDependencyResolutionConfiguration(matchingFile, false, config, "UvRequirementsDependencyResolver", executionEnvironment);
            referencedFiles.AddRange(await CheckForReferencedFiles(matchingFile, baseDirectory));
        }

        // Referenced files are de-duplicated, and those already matched directly are removed, so
        // this step registers each path once.
        referencedFiles = referencedFiles
            .Distinct()
            .Where(f => !matchingFiles.Contains(f))
            .ToList();

        foreach (var refFile in referencedFiles)
        {
            AddToDependencyResolutionConfiguration(refFile, false, config, "UvRequirementsDependencyResolver", executionEnvironment);
        }

        return matchingFiles.Concat(referencedFiles);
    }

    protected virtual async Task<IEnumerable<string>> GenerateSetupToolsResolveOptions(
        DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths,
        IScanArguments scanArguments,
        string baseDirectory,
        ExecutionEnvironment executionEnvironment)
    {
        // Made into a list because it is both iterated and searched below for a sibling
        // pyproject.toml.
        var matchingFiles = relativeFilePaths
            .Where(p => _useUvResolution && Constants.PipSetupToolsScanPattern.IsMatchingAnyPattern(p))
            .ToList();

        foreach (var relativeFilePath in matchingFiles)
        {
            var shouldBeIgnored = false;
            // A pyproject.toml is registered only when it has a setuptools section and no Poetry
            // section, the reverse of the project step's rule.
            if (relativeFilePath.EndsWith("pyproject.toml", StringComparison.InvariantCultureIgnoreCase))
            {
                var linesInFile = await ReadPyProjectTomlLines(baseDirectory, relativeFilePath);

                if (HasTomlSection(linesInFile, PoetrySectionHeader))
                {
                    continue;
                }

                if (!HasTomlSection(linesInFile, SetuptoolsSectionHeader))
                {
                    continue;
                }
            }
            else if (relativeFilePath.EndsWith("setup.py", StringComparison.InvariantCultureIgnoreCase))
            {
                // A setup.py is registered as ignored when a pyproject.toml in the same directory
                // also matched, e.g. "app/setup.py" checks for "app/pyproject.toml"; the check
                // uses the matched list, not what was registered.
                shouldBeIgnored = matchingFiles.Contains(relativeFilePath.Replace("setup.py", "pyproject.toml"));
            }
            else if (relativeFilePath.EndsWith("setup.cfg", StringComparison.InvariantCultureIgnoreCase))
            {
                // setup.cfg files are always registered, but as ignored.
                shouldBeIgnored = true;
            }

            AddToDependencyResolutionConfiguration(relativeFilePath, shouldBeIgnored, config, "UvSetupToolsDependencyResolver", executionEnvironment);
        }

        return matchingFiles;
    }

    /// <summary>
    /// Virtual so derived analyzers can build other options; this one sets only the resolver name,
    /// the ignore flag and the execution environment.
    /// </summary>
    protected virtual UvResolveOptions ConfigurationFactory(bool shouldBeIgnored,
        string dependencyResolver,
        ExecutionEnvironment executionEnvironment)
    {
        var resolveOptions = new UvResolveOptions(dependencyResolver, shouldBeIgnored)
        { ExecutionEnvironment = executionEnvironment };
        return resolveOptions;
    }

    private string GetParentDirectoryNameInConfig(string path)
    {
        // Splits on the platform separator only: on Linux "reqs/dev.txt" gives "reqs", and
        // "dev.txt" gives "." through RootConfigProjectPath.
        int lastSlashIndex = path.LastIndexOf(_fileSystem.Path.DirectorySeparatorChar);
        string parentDirectory = lastSlashIndex < 0 ? string.Empty : path.Substring(0, lastSlashIndex);
        if (String.IsNullOrEmpty(parentDirectory))
        {
            parentDirectory = RootConfigProjectPath;
        }

        return parentDirectory;
    }

    private void AddToDependencyResolutionConfiguration(string path, bool shouldBeIgnored,
        DependencyResolutionConfiguration config, string dependencyResolver, ExecutionEnvironment executionEnvironment)
    {
        config.FileResolveConfigurations.Add(path, ConfigurationFactory(shouldBeIgnored, dependencyResolver, executionEnvironment));
    }

    private async Task<ICollection<string>> CheckForReferencedFiles(string relativeFilePath, string baseDirectory,
        ICollection<string>? referencedFileCollection = null)
    {
        var referencedFiles = referencedFileCollection ?? new List<string>();
        var fileName = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        var fileContent =
            await _fileSystem.ReadFileAsync(fileName, _logger, _cancellationToken.ScanCombinedCancellationToken);
        var linesInFile = fileContent
            .Split(["\r\n", "\n", Environment.NewLine], StringSplitOptions.RemoveEmptyEntries).ToList();

        foreach (var line in linesInFile)
        {
            // Only a line whose first space-separated token is exactly "-r" is followed;
            // "--requirement x" and "-rx" are not, and tokens after the second are ignored.
            var parts = line.Split([" "], StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length > 1 && PipRecursiveFileOption.Equals(parts[0]))
            {
                // Paths resolve against the referring file's directory: with base "/repo", "-r
                // base.txt" in "reqs/dev.txt" becomes "/repo/reqs/base.txt", relative
                // "reqs/base.txt".
                var parentDirectoryNameInConfig = GetParentDirectoryNameInConfig(relativeFilePath);
                var referencedFilePath = GetFullPath(parentDirectoryNameInConfig, parts[1], baseDirectory);
                var referencedFilePathRelative = GetRelativePath(baseDirectory, referencedFilePath);

                if (!IsWithinBaseDirectory(baseDirectory, referencedFilePath))
                {
                    _logger.Warning($"Referenced file is outside the base directory: {parts[1]}", null,
                        new { relativeFilePath });
                    continue;
                }

                if (!(_fileSystem.File.Exists(referencedFilePath)))
                {
                    _logger.Warning($"Referenced file does not exist: {referencedFilePathRelative}", null,
                        new { relativeFilePath = referencedFilePathRelative });
                    continue;
                }

                // A file already reached is not read again, so files that reference each other,
                // or themselves, end the walk.
                if (referencedFiles.Contains(referencedFilePathRelative))
                {
                    continue;
                }

                // Added before recursing, so a reference back to this file from deeper down is
                // skipped.
                referencedFiles.Add(referencedFilePathRelative);
                referencedFiles = await CheckForReferencedFiles(referencedFilePathRelative, baseDirectory,
                    referencedFiles);
            }
        }

        return referencedFiles;
    }

    private string GetFullPath(string parentDirectoryNameInConfig, string referencedFilePath, string baseDirectory)
    {
        return _fileSystem.Path.GetFullPath(
            _fileSystem.Path.Combine(baseDirectory, parentDirectoryNameInConfig, referencedFilePath));
    }

    private bool IsWithinBaseDirectory(string baseDirectory, string fullPath)
    {
        // An empty base directory means the current directory. With base "/repo", "/repo/../etc/x"
        // gives the relative path "../etc/x", which is outside; a path on another drive comes back
        // rooted and is also outside.
        var basePath = _fileSystem.Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        var relative = _fileSystem.Path.GetRelativePath(basePath, fullPath);
        return !_fileSystem.Path.IsPathRooted(relative)
               && relative != ".."
               && !relative.StartsWith("../", StringComparison.Ordinal)
               && !relative.StartsWith("..\\", StringComparison.Ordinal);
    }

    private string GetRelativePath(string baseDirectory, string filePath)
    {
        // Removes the base directory text and then leading separators: "/repo/reqs/base.txt" with
        // base "/repo" becomes "reqs/base.txt".
        return filePath.Replace(baseDirectory, string.Empty).TrimStart('\\').TrimStart('/');
    }
}

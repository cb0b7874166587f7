/*
 * Decides whether a scanned directory should get the uv execution environment. The check runs only
 * when the scan arguments turn on uv resolution. It succeeds on any requirements-style file,
 * including extra patterns given under the key "uv". Failing that, it succeeds on a setuptools or
 * project manifest that the content and sibling checks do not rule out. Only pyproject.toml
 * candidates are read from disk. Any exception, including cancellation, is logged and becomes an
 * empty result, so a failure here does not stop the scan.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Uv;

[ExcludeFromCodeCoverage]
internal sealed class UvExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly CancellationTokenContext _cancellationToken;
    /// <summary>
    /// Copied from the scan arguments in the constructor, so this instance keeps the value it read
    /// then.
    /// </summary>
    private readonly bool _useUvResolution;

    public UvExecutionEnvironmentAnalyzer(IFileSystem fileSystem,
        IExtendedLogger logger,
        IScanArgumentsProvider scanArgumentsProvider,
        IFeatureFlagsProvider featureFlagsProvider,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _useUvResolution = _scanArguments.UseUvResolution;
    }

    public async Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        if (!_useUvResolution)
        {
            return Enumerable.Empty<ExecutionEnvironment>();
        }

        try
        {
            // Materialized because both checks below take this list.
            var files = relativeFilePaths.ToList();
            
            var manifestFileWasFound = HasRequirementsManifest(files);
            // The file-reading check runs only when no requirements-style file matched, so that
            // path does no I/O.
            if(!manifestFileWasFound)
                manifestFileWasFound = await HasSetupToolsManifest(files, baseDirectory);                        

            if (!manifestFileWasFound)
                return Enumerable.Empty<ExecutionEnvironment>();
            
            _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.Uv);
            return ExecutionEnvironment.Uv.ToSingleItemArray();

        }
        catch (Exception e)
        {
            _logger.ExecutionEnvironmentAnalyzerFailed(e);
            return Enumerable.Empty<ExecutionEnvironment>();
        }
    }

    private bool HasRequirementsManifest(IEnumerable<string> relativeFilePaths)
    {
        var scanFilePattern = new ScanFilePattern();
        scanFilePattern.AppendPatterns(Constants.PipRequirementsScanPattern);


        // nameof(Uv) yields "Uv", so the lookup key is "uv".
        var manifestPatternKey = nameof(Uv).ToLower();
        if (_scanArguments.AdditionalManifestPatterns.TryGetValue(manifestPatternKey, out var values))
        {
            // The extra values are joined with commas into one pattern string, the same form as
            // the built-in requirements constant.
            scanFilePattern.AppendPatterns(new ScanFilePattern(string.Join(",", values)));
        }

        return relativeFilePaths.Any(p => scanFilePattern.IsMatchingAnyPattern(p));
    }
    
    private async Task<bool> HasSetupToolsManifest(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        // Only files matching pyproject.toml, setup.cfg or setup.py are considered, in input
        // order, and the first file that passes the checks below decides the result.
        var matchingFiles = relativeFilePaths.Where(p => Constants.PipSetupToolsScanPattern.IsMatchingAnyPattern(p)).ToList();
        foreach (var file in matchingFiles)
        {
            if (file.EndsWith(Constants.PyProjectTomlFile, StringComparison.InvariantCultureIgnoreCase))
            {
                var absolutePath = _fileSystem.Path.Combine(baseDirectory, file);
                var fileContent = await _fileSystem.ReadFileAsync(absolutePath, _logger, _cancellationToken.ScanCombinedCancellationToken);
                // A pyproject.toml with any line that starts with "[tool.poetry]" after trimming
                // is skipped; any other pyproject.toml counts as a match.
                if (fileContent.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Any(
                        s => s.Trim().StartsWith("[tool.poetry]")))
                {
                    continue;
                }
            }
            else if (file.EndsWith(Constants.SetupPyFile, StringComparison.InvariantCultureIgnoreCase))
            {
                // For "lib/setup.py" this looks for "lib/pyproject.toml" in the matched list;
                // Replace acts on every occurrence of the name in the path, in any letter case.
                if(matchingFiles.Contains(file.Replace(Constants.SetupPyFile, Constants.PyProjectTomlFile, StringComparison.InvariantCultureIgnoreCase)))
                    continue;
            }
            else if (file.EndsWith(Constants.SetupCfgFile, StringComparison.InvariantCultureIgnoreCase))
            {
                // A setup.cfg by itself never selects uv.
                continue;
            }
            
            // Reached by a pyproject.toml without a poetry section, or by a setup.py with no
            // matched pyproject.toml beside it; for example, ["setup.cfg", "lib/setup.py"] returns
            // true at lib/setup.py.
            return true;
        }
        
        return false;
    }
}

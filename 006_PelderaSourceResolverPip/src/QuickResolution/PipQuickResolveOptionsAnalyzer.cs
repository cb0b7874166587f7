/*
 * Configures pip analysis for the quick path. It reports itself as a quick analyzer, yields no
 * setuptools resolve options, and builds each PipResolveOptions under the name
 * "PipQuickRequirementsDependencyResolver". It passes through the ignore flag, the configured
 * Python versions in priority order and the execution environment. The rest of the flow is
 * inherited from PipResolveOptionsAnalyzerBase, which receives all seven constructor dependencies
 * unchanged.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;

namespace Peldera.SourceResolver.Pip.QuickResolution;

internal class PipQuickResolveOptionsAnalyzer(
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
    public override bool IsQuickAnalyzer => true;

    /// <summary>
    /// Returns a task that holds an empty sequence, so the quick path contributes no setuptools
    /// options whatever the configuration or files.
    /// </summary>
    protected override
        Task<IEnumerable<string>> GenerateSetupToolsResolveOptions(
            DependencyResolutionConfiguration config,
            IEnumerable<string> relativeFilePaths,
            IScanArguments scanArguments,
            string baseDirectory,
            ExecutionEnvironment executionEnvironment
        ) =>
        Enumerable.Empty<string>().ToTask<IEnumerable<string>>();

    /// <summary>
    /// The name string matches the class name of the quick requirements resolver, and the Python
    /// versions keep their configured priority order.
    /// </summary>
    protected override PipResolveOptions ConfigurationFactory(bool shouldBeIgnored, string f,
        IEnumerable<PythonVersion?> configuredPythonVersions, ExecutionEnvironment executionEnvironment)
        => new("PipQuickRequirementsDependencyResolver", shouldBeIgnored)
        {
            VersionsByPriority = configuredPythonVersions,
            ExecutionEnvironment = executionEnvironment,
        };

}

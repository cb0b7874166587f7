/*
 * Concrete uv options analyzer: it passes every injected service unchanged to
 * UvResolveOptionsAnalyzerBase and adds only the IsQuickAnalyzer flag, so all option analysis
 * comes from the base class.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Uv.DependencyResolution;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Uv;

internal sealed class UvResolveOptionsAnalyzer : UvResolveOptionsAnalyzerBase
{
    /// <summary>
    /// Reports false, which marks this as the full analyzer rather than the quick variant.
    /// </summary>
    public override bool IsQuickAnalyzer => false;
    public UvResolveOptionsAnalyzer(IFileSystem fileSystem,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider, IStoreScanFiles storeScanFiles,
        IExtendedLogger logger, ICancellationTokenProvider cancellationTokenProvider, IFeatureFlagsProvider featureFlagsProvider) : base(
        fileSystem, executionTimeCollector, scanArgumentsProvider, storeScanFiles,
        logger, cancellationTokenProvider, featureFlagsProvider)
    {
    }
}

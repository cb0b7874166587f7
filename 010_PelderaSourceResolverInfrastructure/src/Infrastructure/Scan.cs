using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    /// <summary>
    /// The cancellation of one scan; ScanCombinedCancellationToken fires when the scan is cancelled
    /// or runs out of time.
    /// </summary>
    public sealed class CancellationTokenContext(CancellationToken scanCombinedCancellationToken)
    {
        public CancellationToken ScanCombinedCancellationToken { get; } = scanCombinedCancellationToken;
    }

    public interface ICancellationTokenProvider
    {
        CancellationTokenContext GetScanCancellationToken();
    }

    public sealed class CancellationTokenProvider(CancellationToken scanCancellationToken) : ICancellationTokenProvider
    {
        public CancellationTokenContext GetScanCancellationToken() => new(scanCancellationToken);
    }
}

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public interface IScanArguments
    {
        bool UseUvResolution { get; }

        /// <summary>
        /// Resolve what can be resolved when a full install fails, instead of failing the file.
        /// </summary>
        bool ShouldResolvePartialResults { get; }

        /// <summary>
        /// Extra manifest file globs, keyed by lower-case package manager name.
        /// </summary>
        IDictionary<string, IEnumerable<string>> AdditionalManifestPatterns { get; }

        /// <summary>
        /// Extra parameters handed to the package manager's install command.
        /// </summary>
        IDictionary<DependencyType, string> AdditionalScanArguments { get; }

        IEnumerable<ProxySettings> Proxies { get; }
    }

    public sealed class ScanArguments : IScanArguments
    {
        public bool UseUvResolution { get; init; }
        public bool ShouldResolvePartialResults { get; init; }
        public IDictionary<string, IEnumerable<string>> AdditionalManifestPatterns { get; init; } = new Dictionary<string, IEnumerable<string>>();
        public IDictionary<DependencyType, string> AdditionalScanArguments { get; init; } = new Dictionary<DependencyType, string>();
        public IEnumerable<ProxySettings> Proxies { get; init; } = [];
    }

    public interface IScanArgumentsProvider
    {
        IScanArguments GetScanArguments();
    }

    public sealed class ScanArgumentsProvider(IScanArguments scanArguments) : IScanArgumentsProvider
    {
        public IScanArguments GetScanArguments() => scanArguments;
    }
}

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    /// <summary>
    /// The scan in progress: its arguments and the folder for its temporary files.
    /// </summary>
    public sealed record ProjectContext(string TemporaryFilesPath, IScanArguments ScanArguments);

    public interface IProjectContextProvider
    {
        ProjectContext GetProjectContext();
    }

    public sealed class ProjectContextProvider(ProjectContext projectContext) : IProjectContextProvider
    {
        public ProjectContext GetProjectContext() => projectContext;
    }
}

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    /// <summary>
    /// A proxy that the package managers' HTTP requests go through.
    /// </summary>
    public sealed record ProxySettings(string Url);
}

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    public interface IFeatureFlagsProvider
    {
    }

    public sealed class FeatureFlagsProvider : IFeatureFlagsProvider
    {
    }
}

namespace Peldera.SourceResolver.Infrastructure.OperatingSystem
{
    public interface IOperatingSystemProvider
    {
        bool IsWindows();
    }

    public sealed class OperatingSystemProvider : IOperatingSystemProvider
    {
        public bool IsWindows() => System.OperatingSystem.IsWindows();
    }
}

namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    public interface IEmbeddedResourceProvider
    {
        /// <summary>
        /// Opens the resource <paramref name="name"/> embedded in T's assembly, under T's namespace.
        /// </summary>
        Stream GetResourceStream<T>(string name);
    }

    public sealed class EmbeddedResourceProvider : IEmbeddedResourceProvider
    {
        public Stream GetResourceStream<T>(string name) =>
            typeof(T).Assembly.GetManifestResourceStream($"{typeof(T).Namespace}.{name}")
            ?? throw new FileNotFoundException($"Embedded resource {name} was not found.", name);
    }
}

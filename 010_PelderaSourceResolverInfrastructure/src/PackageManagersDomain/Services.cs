/*
 * Shared helpers for the package manager domain: logging shortcuts with fixed message wording,
 * selection of the proxy address from the scan's proxy settings, and an in-memory store of the
 * manifest files chosen for a scan.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.Extensions
{
    public static class LoggerExtensions
    {
        public static void ExecutionEnvironmentAdded(this IExtendedLogger logger, ExecutionEnvironment executionEnvironment) =>
            logger.Info($"Execution environment {executionEnvironment} added");

        public static void ExecutionEnvironmentAnalyzerFailed(this IExtendedLogger logger, Exception exception) =>
            logger.Warning("Execution environment analyzer failed", exception);

        /// <summary>
        /// The tool name goes into the structured data, not the message, and is logged as null when
        /// it is not given.
        /// </summary>
        public static void PackageManagerExecutingCommand(this IExtendedLogger logger, string packageManager,
            string command, string? tool = null) =>
            logger.Debug($"{packageManager} executing `{command}`", data: new { tool });

        /// <summary>
        /// Same shape as the executing message but at warning level, so a failed command can be
        /// matched to the debug line before it by package manager and command text.
        /// </summary>
        public static void PackageManagerExecutingCommandFailed(this IExtendedLogger logger, string packageManager,
            string command, string? tool = null) =>
            logger.Warning($"{packageManager} command `{command}` failed", data: new { tool });
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder
{
    public interface IProxyBuilder
    {
        /// <summary>
        /// The proxy address the package managers use, or null when none is configured.
        /// </summary>
        string? GetProxy(IEnumerable<ProxySettings> proxies);
    }

    public sealed class ProxyBuilder : IProxyBuilder
    {
        /// <summary>
        /// Only the first proxy counts, and an empty sequence gives null; two settings with URLs a
        /// and b give a.
        /// </summary>
        public string? GetProxy(IEnumerable<ProxySettings> proxies) => proxies.FirstOrDefault()?.Url;
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles
{
    public interface IStoreScanFiles
    {
        Task Store(string baseDirectory, IScanArguments scanArguments, IEnumerable<string> relativeFilePaths);
    }

    /// <summary>
    /// Keeps the manifests selected for the scan, as full paths.
    /// </summary>
    public sealed class StoreScanFiles : IStoreScanFiles
    {
        /// <summary>
        /// Grows with each Store call and nothing removes entries, so repeated calls keep earlier
        /// files, duplicates included.
        /// </summary>
        private readonly List<string> _files = [];

        public IReadOnlyCollection<string> StoredFiles => _files;

        /// <summary>
        /// Each relative path is joined to baseDirectory with Path.Combine, which keeps a rooted
        /// path as it is and drops the base. The work is synchronous, so the returned task is
        /// already complete.
        /// </summary>
        public Task Store(string baseDirectory, IScanArguments scanArguments, IEnumerable<string> relativeFilePaths)
        {
            _files.AddRange(relativeFilePaths.Select(f => Path.Combine(baseDirectory, f)));
            return Task.CompletedTask;
        }
    }
}

/*
 * Times asynchronous work and logs how long it took, and keeps the last environment information
 * reported for each execution environment. Both timing entry points hand off to the private Time
 * helper and differ only in the labels attached to the log entry: an anonymous object with file
 * and package manager, or the caller's tag dictionary. ExecutionEnvironmentCollector is filled by
 * Collect calls and read back through Collected.
 */
using System.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public interface IExecutionTimeCollector
{
    Task<T> CollectExecutionTimeForManifestFileByFlowAsync<T>(Func<Task<T>> func, string resolverName,
        string fileName, string packageManagerName, bool ignoreStatisticsFile = false);

    Task<T> CollectExecutionTimeForPackageManagerAsync<T>(Func<Task<T>> func, string flowName,
        IDictionary<string, string> tags);
}

/// <summary>
/// Times each call and logs how long it took with its labels.
/// </summary>
public sealed class ExecutionTimeCollector(IExtendedLogger logger) : IExecutionTimeCollector
{
    /// <summary>
    /// The resolver name becomes the flow label at the start of the logged message.
    /// </summary>
    public Task<T> CollectExecutionTimeForManifestFileByFlowAsync<T>(Func<Task<T>> func, string resolverName,
        string fileName, string packageManagerName, bool ignoreStatisticsFile = false) =>
        Time(func, resolverName, new { File = fileName, PackageManager = packageManagerName });

    public Task<T> CollectExecutionTimeForPackageManagerAsync<T>(Func<Task<T>> func, string flowName,
        IDictionary<string, string> tags) =>
        Time(func, flowName, tags);

    /// <summary>
    /// The result or exception of func passes through unchanged; the finally block logs the elapsed
    /// milliseconds whether func completes or throws, so a failed call is timed too.
    /// </summary>
    private async Task<T> Time<T>(Func<Task<T>> func, string flow, object labels)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            return await func();
        }
        finally
        {
            logger.Debug($"{flow} took {stopwatch.ElapsedMilliseconds} ms", data: labels);
        }
    }
}

public interface IExecutionEnvironmentCollector
{
    void Collect(ExecutionEnvironment executionEnvironment, ExecutionEnvironmentInfo info);
}

/// <summary>
/// Keeps the last information collected for each execution environment.
/// </summary>
public sealed class ExecutionEnvironmentCollector : IExecutionEnvironmentCollector
{
    /// <summary>
    /// Keyed by execution environment, so a second Collect for the same key replaces the earlier
    /// info instead of adding an entry.
    /// </summary>
    private readonly Dictionary<ExecutionEnvironment, ExecutionEnvironmentInfo> _collected = new();

    /// <summary>
    /// A read-only view of the same dictionary, not a snapshot, so later Collect calls show through
    /// it.
    /// </summary>
    public IReadOnlyDictionary<ExecutionEnvironment, ExecutionEnvironmentInfo> Collected => _collected;

    public void Collect(ExecutionEnvironment executionEnvironment, ExecutionEnvironmentInfo info) =>
        _collected[executionEnvironment] = info;
}

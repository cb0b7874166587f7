/*
 * Holds the package manager and language versions found in an execution environment, together with
 * a MediatR handler base that fetches and stores them. A handler for request type T asks the
 * executor about the request's environment, logs the result at debug level, then passes it to the
 * collector, which keeps it under that environment. The record is immutable, and the With methods
 * return changed copies.
 */
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;

namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

/// <summary>
/// The package manager and language versions found in an execution environment.
/// </summary>
public sealed record ExecutionEnvironmentInfo(
    string PackageManager,
    string PackageManagerVersion,
    string Language,
    string LanguageRuntime,
    string LanguageVersion,
    string LanguageRuntimeVersion,
    string DefaultLanguageVersion)
{
    /// <summary>
    /// Every field is an empty string, so a value can be built up from it with the With methods.
    /// For example, Empty.WithPackageManagerInfo(name, version) sets just those two fields and
    /// leaves the five language fields empty.
    /// </summary>
    public static ExecutionEnvironmentInfo Empty { get; } = new("", "", "", "", "", "", "");

    public ExecutionEnvironmentInfo WithPackageManagerInfo(string packageManager, string version) =>
        this with { PackageManager = packageManager, PackageManagerVersion = version };

    /// <summary>
    /// Replaces all five language fields at once, while the package manager fields keep their
    /// values.
    /// </summary>
    public ExecutionEnvironmentInfo WithLanguageInfo(string language, string runtime, string version,
        string runtimeVersion, string defaultVersion) =>
        this with
        {
            Language = language, LanguageRuntime = runtime, LanguageVersion = version,
            LanguageRuntimeVersion = runtimeVersion, DefaultLanguageVersion = defaultVersion,
        };
}

public interface IExecutionEnvironmentInfoCommandExecutor
{
    Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment? executionEnvironment);
}

public interface IExecutionEnvironmentInfoRequest
{
    ExecutionEnvironment ExecutionEnvironment { get; }
}

/// <summary>
/// Asks the package manager's executor for the environment's info and hands it to the collector.
/// </summary>
public abstract class BaseExecutionEnvironmentInfoRequestHandler<T>(
    IExecutionEnvironmentInfoCommandExecutor commandExecutor,
    IExtendedLogger logger,
    IExecutionEnvironmentCollector executionEnvironmentCollector) : IRequestHandler<T>
    where T : IRequest, IExecutionEnvironmentInfoRequest
{
    /// <summary>
    /// Collect runs only after the executor call returns. If that call throws, nothing is stored
    /// for the environment and the exception leaves Handle.
    /// </summary>
    public async Task Handle(T request, CancellationToken cancellationToken)
    {
        var info = await commandExecutor.GetExecutionEnvironmentInfo(request.ExecutionEnvironment);
        logger.Debug($"Collected execution environment info for {request.ExecutionEnvironment}", data: info);
        executionEnvironmentCollector.Collect(request.ExecutionEnvironment, info);
    }
}

/*
 * Handles UvExecutionEnvironmentInfoRequest entirely through the shared info-request base class,
 * passing it the uv command executor, logger and environment collector; it adds no logic of its
 * own.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using MediatR;

namespace Peldera.SourceResolver.Uv;

[ExcludeFromCodeCoverage]
internal sealed class UvExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<UvExecutionEnvironmentInfoRequest>
{
    public UvExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, IUvCommandExecutor commandExecutor, IExecutionEnvironmentCollector executionEnvironmentCollector) : base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}

/*
 * Carries the execution environment to query as a MediatR request with no response value, for the
 * uv info-request handler.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using MediatR;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Uv;

[ExcludeFromCodeCoverage]
public sealed class UvExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment) : IRequest, IExecutionEnvironmentInfoRequest
{
    public ExecutionEnvironment ExecutionEnvironment { get; } = executionEnvironment;
}

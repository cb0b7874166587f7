/*
 * Carries the outcome of a pip installation step: a success flag that defaults to true, an
 * optional exception, a partial-result flag, packages marked as potentially private and locally
 * resolved wheels. ResolvedLocalWheels is never null, because a null argument becomes an empty
 * list and the parameterless constructor starts both collections empty.
 */
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Pip.Models;

public sealed class InstallationResultDto
{
    public InstallationResultDto(bool isPartialResult, IEnumerable<Package> potentialPrivate,
        IEnumerable<ResolvedLocalWheel>? resolvedLocalWheels = null)
    {
        IsPartialResult = isPartialResult;
        PotentialPrivate = potentialPrivate;
        ResolvedLocalWheels = resolvedLocalWheels ?? new List<ResolvedLocalWheel>();
    }

    public InstallationResultDto()
    {
        PotentialPrivate = new List<Package>();
        ResolvedLocalWheels = new List<ResolvedLocalWheel>();
    }

    public bool IsSuccess { get; init; } = true;
    public PackageManagerException? Exception { get; init; }
    public bool IsPartialResult { get; init; }
    public IEnumerable<Package> PotentialPrivate { get; }
    public IEnumerable<ResolvedLocalWheel> ResolvedLocalWheels { get; }
}

/*
 * Holds the outcome of an install step: a success flag that is true unless set, an optional
 * failure, whether the result is partial, and the packages flagged as potentially private.
 */
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Uv.Models;

public sealed class InstallationResultDto
{
    public bool IsSuccess { get; init; } = true;
    public PackageManagerException? Exception { get; init; }
    public bool IsPartialResult { get; init; }
    public IEnumerable<Package>? PotentialPrivate { get; }

    public InstallationResultDto(
        bool isPartialResult,
        IEnumerable<Package> potentialPrivate)
    {
        IsPartialResult = isPartialResult;
        PotentialPrivate = potentialPrivate;
    }

    /// <summary>
    /// Starts with an empty package list, so PotentialPrivate is non-null unless the other
    /// constructor is given null.
    /// </summary>
    public InstallationResultDto()
    {
        PotentialPrivate = new List<Package>();
    }
}

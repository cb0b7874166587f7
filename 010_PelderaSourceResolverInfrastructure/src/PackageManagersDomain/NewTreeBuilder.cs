using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

/// <summary>
/// The resolve options the analyzers chose, keyed by manifest path relative to the scanned folder.
/// </summary>
public sealed class DependencyResolutionConfiguration
{
    public Dictionary<string, ResolveOptions> FileResolveConfigurations { get; } = new();
}

public sealed record DependencyResolutionResult(
    string PackageManagerFile,
    ResolvingModuleType ResolvingModuleType,
    DependencyResolverStatus Status,
    string? Message,
    IReadOnlyCollection<ResolvedDependencyV2> Dependencies,
    IReadOnlyCollection<Package> PotentialPrivatePackages);

/// <summary>
/// Parsed rows of a package manager's output, with the manifest they came from.
/// </summary>
public sealed class DependencyServiceResolutionResult<T>
{
    public bool IsPartialResult { get; init; }
    public IReadOnlyCollection<T> Dependencies { get; init; } = [];
    public string ManifestFileRelativePath { get; init; } = "";
}

/// <summary>
/// Collects one manifest's resolution (file, module type, status, message, dependencies and their
/// children, potential private packages) until EndDependencyResolution hands it over.
/// </summary>
public interface IDependencyResolutionService
{
    void ResetDependencyResolution();
    void SetPackageManagerFile(string packageManagerFile);
    void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
    void SetDependencyResolverStatus(DependencyResolverStatus status);
    void SetMessage(string message);
    void AddDependency(ResolvedDependencyV2 dependency);
    void AddChildDependency(ResolvedDependencyV2 parent, ResolvedDependencyV2 child);
    void AddPotentialPrivatePackage(IEnumerable<Package>? packages);
    void MarkDependenciesAsDirect(Func<ResolvedDependencyV2, bool> isDirect);

    /// <summary>
    /// Ends the resolution; a status or message given here replaces the one set before.
    /// </summary>
    IEnumerable<DependencyResolutionResult> EndDependencyResolution(DependencyResolverStatus? status = null,
        string? message = null);
}

public sealed class DependencyResolutionService : IDependencyResolutionService
{
    private string _file = "";
    private ResolvingModuleType _moduleType;
    private DependencyResolverStatus _status;
    private string? _message;
    private List<ResolvedDependencyV2> _dependencies = [];
    private List<Package> _potentialPrivate = [];

    public void ResetDependencyResolution()
    {
        _file = "";
        _moduleType = default;
        _status = DependencyResolverStatus.Unknown;
        _message = null;
        _dependencies = [];
        _potentialPrivate = [];
    }

    public void SetPackageManagerFile(string packageManagerFile) => _file = packageManagerFile;

    public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType) => _moduleType = resolvingModuleType;

    public void SetDependencyResolverStatus(DependencyResolverStatus status) => _status = status;

    public void SetMessage(string message) => _message = message;

    public void AddDependency(ResolvedDependencyV2 dependency) => _dependencies.Add(dependency);

    /// <summary>
    /// A parent lists each child once, by its name, with the child's current version.
    /// </summary>
    public void AddChildDependency(ResolvedDependencyV2 parent, ResolvedDependencyV2 child)
    {
        parent.Children.RemoveAll(c => c.Name == child.Id.Name);
        parent.Children.Add(new ChildDependencyId(child.Id.Name, child.Id.Version));
    }

    public void AddPotentialPrivatePackage(IEnumerable<Package>? packages) =>
        _potentialPrivate.AddRange(packages ?? []);

    public void MarkDependenciesAsDirect(Func<ResolvedDependencyV2, bool> isDirect)
    {
        foreach (var dependency in _dependencies.Where(isDirect))
        {
            dependency.IsDirectDependency = true;
        }
    }

    public IEnumerable<DependencyResolutionResult> EndDependencyResolution(DependencyResolverStatus? status = null,
        string? message = null)
    {
        yield return new DependencyResolutionResult(_file, _moduleType, status ?? _status, message ?? _message,
            _dependencies, _potentialPrivate);
    }
}

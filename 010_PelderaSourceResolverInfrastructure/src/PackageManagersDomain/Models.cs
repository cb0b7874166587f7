/*
 * Models for resolving manifests and the dependencies found in them. ResolveOptions pairs a
 * dependency type with the name of the resolver to run and, optionally, an execution environment.
 * ResolvedDependencyV2 holds one dependency: its identity as a DependencyId whose version can
 * change later, flags for direct, development, test, production and transitive use, and a list of
 * children recorded by name and version.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    /// <summary>
    /// How one manifest file is resolved: DependencyResolver names the IDependencyResolver to run.
    /// </summary>
    public class ResolveOptions(DependencyType dependencyType, string dependencyResolver)
    {
        public DependencyType DependencyType { get; } = dependencyType;

        public string DependencyResolver { get; } = dependencyResolver;

        /// <summary>
        /// Init-only, and null unless set in an object initializer.
        /// </summary>
        public ExecutionEnvironment? ExecutionEnvironment { get; init; }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed record Package(string Name, string Version);

    public sealed record ChildDependencyId(string Name, string Version);

    /// <summary>
    /// Name and version of a resolved dependency; the version can be corrected after resolution.
    /// </summary>
    public sealed class DependencyId(string name, string version)
    {
        public string Name { get; } = name;

        public string Version { get; set; } = version;

        /// <summary>
        /// Joins name and version with ==, so name a with version 1.0 gives a==1.0. The tree parser
        /// uses this string as the key that identifies one package version.
        /// </summary>
        public override string ToString() => $"{Name}=={Version}";
    }

    public sealed class ResolvedDependencyAdditionalData
    {
        public string? ResolvedUrl { get; init; }
    }

    public sealed class ResolvedDependencyV2
    {
        /// <summary>
        /// Parameters share the names of the properties they fill, hence the this. qualifiers; Name
        /// and Version are stored only inside Id.
        /// </summary>
        public ResolvedDependencyV2(Guid ResolvedDependencyId, string Name, string Version, bool IsDirectDependency,
            bool IsDevelopment, ResolvingModuleType ResolvingType, bool IsProductionDependency = false,
            bool IsTransitiveDependency = false, ResolvedDependencyAdditionalData? AdditionalData = null,
            bool IsTestDependency = false)
        {
            this.ResolvedDependencyId = ResolvedDependencyId;
            Id = new DependencyId(Name, Version);
            this.IsDirectDependency = IsDirectDependency;
            this.IsDevelopment = IsDevelopment;
            this.ResolvingType = ResolvingType;
            this.IsProductionDependency = IsProductionDependency;
            this.IsTransitiveDependency = IsTransitiveDependency;
            this.AdditionalData = AdditionalData;
            this.IsTestDependency = IsTestDependency;
        }

        /// <summary>
        /// Short form in which production use is the opposite of development use: isDevelopment
        /// false gives IsProductionDependency true. The test and transitive flags stay false and
        /// AdditionalData stays null.
        /// </summary>
        public ResolvedDependencyV2(Guid id, string name, string version, bool isDirect, bool isDevelopment,
            ResolvingModuleType type)
            : this(id, name, version, isDirect, isDevelopment, type, IsProductionDependency: !isDevelopment)
        {
        }

        public Guid ResolvedDependencyId { get; }
        public DependencyId Id { get; }
        /// <summary>
        /// Settable so that a dependency first met nested in a tree can later be marked direct.
        /// </summary>
        public bool IsDirectDependency { get; set; }
        public bool IsDevelopment { get; }
        public bool IsTestDependency { get; }
        public bool IsProductionDependency { get; }
        public bool IsTransitiveDependency { get; }
        public bool PotentialPrivate { get; set; }
        public ResolvingModuleType ResolvingType { get; }
        public ResolvedDependencyAdditionalData? AdditionalData { get; }
        /// <summary>
        /// Starts empty; the resolution service keeps one entry per child name, replacing an older
        /// entry with the same name.
        /// </summary>
        public List<ChildDependencyId> Children { get; } = [];
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain;

public enum DependencyResolverStatus
{
    Unknown,
    Uninitialized,
    Success,
    Ok,
    PartialSuccess,
    PartiallyResolved,
    FileResolutionNotPerformed,
    Failed,
    Error,
    GeneralError,
    FatalError,
    InternalError,
    PrerequisiteFailure,
    InstallDependenciesFailure,
    BuildDependenciesHierarchyFailure,
    LanguageVersionNotSupported,
}

/// <summary>
/// What resolved a dependency: a package manager, or where the dependency was found.
/// </summary>
public enum ResolvingModuleType
{
    Uv,
    Python,
    Location,
    Local,
}

namespace Peldera.SourceResolver.Infrastructure;

/// <summary>
/// The kinds of manifest that scan arguments can carry extra package manager parameters for.
/// </summary>
public enum DependencyType
{
    Pip,
    PipRequirementsFile,
}

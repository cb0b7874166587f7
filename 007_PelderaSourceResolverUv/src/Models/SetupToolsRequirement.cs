/*
 * Holds a package name and an optional flag with value equality. Two instances are equal when the
 * flags match and the names match ignoring case, e.g. 'Requests' and 'requests'. The hash
 * lowercases the name so that such pairs hash alike.
 */
namespace Peldera.SourceResolver.Uv.Models;

internal sealed class SetupToolsRequirement
{
    public SetupToolsRequirement(
        string packageName,
        bool isOptional)
    {
        PackageName = packageName;
        IsOptional = isOptional;
    }

    private string PackageName { get; }

    private bool IsOptional { get; }

    public override bool Equals(
        object? obj) =>
        ReferenceEquals(this, obj) || obj is SetupToolsRequirement f && Equals(f);

    public override int GetHashCode() => HashCode.Combine(PackageName.ToLower(), IsOptional);

    private bool Equals(
        SetupToolsRequirement? other) => other != null &&
                                         (ReferenceEquals(this, other) ||
                                          IsOptional == other.IsOptional &&
                                          PackageName.Equals(
                                              other.PackageName, StringComparison.InvariantCultureIgnoreCase));
}

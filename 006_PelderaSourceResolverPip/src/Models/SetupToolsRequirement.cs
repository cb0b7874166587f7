/*
 * Holds a setuptools requirement as a package name plus an optional flag, with value equality. Two
 * instances are equal when their flags match and their names match ignoring case. GetHashCode
 * lowercases the name, so instances that differ only in name case hash alike and collapse together
 * in sets or dictionary keys.
 */
namespace Peldera.SourceResolver.Pip.Models;

internal sealed class SetupToolsRequirement
{
    private string PackageName { get; }
    private bool IsOptional { get; }

    public SetupToolsRequirement(string packageName, bool isOptional)
    {
        PackageName = packageName;
        IsOptional = isOptional;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj)) return true;
        return obj is SetupToolsRequirement other && Equals(other);
    }
    

    public override int GetHashCode() => HashCode.Combine(PackageName.ToLower(), IsOptional);
    /// <summary>
    /// This private overload is reached only through Equals(object), after that method's type
    /// check.
    /// </summary>
    private bool Equals(SetupToolsRequirement? other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        return IsOptional == other.IsOptional &&
               PackageName.Equals(other.PackageName, StringComparison.InvariantCultureIgnoreCase);
    }
}

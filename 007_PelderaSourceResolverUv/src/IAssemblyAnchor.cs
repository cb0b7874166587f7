namespace Peldera.SourceResolver.Uv;

/// <summary>
/// Names this assembly: UvRegistrarModule registers its types, and its embedded templates are read
/// under this namespace.
/// </summary>
public interface IAssemblyAnchor
{
}

namespace Peldera.SourceResolver.Pip;

/// <summary>
/// Names this assembly: PipRegistrarModule registers its types, and its embedded templates are read
/// under this namespace.
/// </summary>
public interface IAssemblyAnchor
{
}

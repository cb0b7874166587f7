namespace DormeVia.Storage.Abstractions;

/// <summary>
/// Builds an object key under a base folder. Keys are joined with "/" on every host, and a
/// relative path that starts with "/" stays under the base; an empty base leaves the path as it is.
/// </summary>
public static class StoragePath
{
    public static string Combine(string? basePath, string relativePath) =>
        string.IsNullOrEmpty(basePath) ? relativePath : $"{basePath.TrimEnd('/')}/{relativePath.TrimStart('/')}";
}

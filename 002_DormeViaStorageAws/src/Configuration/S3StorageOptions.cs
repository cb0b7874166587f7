using System.Diagnostics.CodeAnalysis;

namespace DormeVia.Storage.Aws.Configuration;

/// <summary>
///     Represents the default parameters that are necessary for a <see cref="DormeVia.Storage.Aws.S3Storage" />
///     to work properly.
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Auto-instatiated by the application as part of its configuration.")]
public record S3StorageOptions
{
    /// <param name="bucketName">The storage's bucket name.</param>
    /// <param name="baseStoragePath">The storage's base path.</param>
    /// <param name="listDirectoryPageSize">The page size to use when listing files under a given path.</param>
    /// <exception cref="ArgumentException">
    ///     Thrown if <paramref name="bucketName" /> is <see langword="null"/>, empty or white-space.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    ///     Thrown if <paramref name="listDirectoryPageSize" /> is higher than one thousand (1000).
    /// </exception>
    public S3StorageOptions(string bucketName, string baseStoragePath = "", ushort listDirectoryPageSize = 100)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bucketName);
        // The type is ushort, so negative sizes cannot occur. Zero passes, and 1000 is the largest
        // value accepted.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(listDirectoryPageSize, (ushort)1000);

        BucketName = bucketName;
        // The base path is not checked and is stored as passed, including null.
        BaseStoragePath = baseStoragePath;
        ListDirectoryPageSize = listDirectoryPageSize;
    }

    public string BucketName { get; init; }

    /// <summary>
    /// The constructor always overwrites these initial values, because it is the only constructor.
    /// </summary>
    public string BaseStoragePath { get; init; } = "";

    /// <summary>
    /// Values set through init or a with expression bypass the 1000 limit.
    /// </summary>
    public ushort ListDirectoryPageSize { get; init; } = 100;
}

namespace DormeVia.Storage.Minio.Configuration;

/// <summary>
///     Represents the parameters that are necessary for a <see cref="DormeVia.Storage.Minio.MinioStorageClient" />
///     to work properly.
/// </summary>
public record MinioStorageOptions
{
    /// <param name="bucketName">The storage's bucket name.</param>
    /// <param name="baseStoragePath">The storage's base path.</param>
    /// <exception cref="ArgumentException">
    ///     Thrown if <paramref name="bucketName" /> is <see langword="null"/>, empty or white-space.
    /// </exception>
    public MinioStorageOptions(string bucketName, string baseStoragePath = "")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bucketName);

        BucketName = bucketName;
        BaseStoragePath = baseStoragePath;
    }

    public string BucketName { get; init; }

    public string BaseStoragePath { get; init; }
}

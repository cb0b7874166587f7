namespace DormeVia.Storage.Minio.Configuration;

/// <summary>
///     Represents the parameters that are necessary for a <see cref="DormeVia.Storage.Minio.MinioPreSignedUrlGenerator" />
///     to work properly.
/// </summary>
public record MinioPreSignedStorageOptions
{
    /// <param name="bucketName">The pre-signed URL's bucket name.</param>
    /// <param name="baseStoragePath">The pre-signed URL's base storage path.</param>
    /// <param name="urlExpirationInMinutes">The pre-signed URL's default validity time.</param>
    /// <exception cref="ArgumentException">
    ///     Thrown if <paramref name="bucketName" /> is <see langword="null"/>, empty or white-space.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    ///     Thrown if <paramref name="urlExpirationInMinutes" /> is negative or zero.
    /// </exception>
    public MinioPreSignedStorageOptions(string bucketName, string? baseStoragePath, int urlExpirationInMinutes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bucketName);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(urlExpirationInMinutes);

        BucketName = bucketName;
        BaseStoragePath = baseStoragePath;
        UrlExpirationInMinutes = urlExpirationInMinutes;
    }

    public string BucketName { get; init; }

    public string? BaseStoragePath { get; init; }

    public int UrlExpirationInMinutes { get; init; }
}

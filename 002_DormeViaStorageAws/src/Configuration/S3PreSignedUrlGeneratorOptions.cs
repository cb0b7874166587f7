using System.Diagnostics.CodeAnalysis;

namespace DormeVia.Storage.Aws.Configuration;

/// <summary>
///     Represents the parameters that are necessary for a pre-signed URL generator to work properly.
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Auto-instatiated by the application as part of its configuration.")]
public record S3PreSignedUrlGeneratorOptions
{
    /// <param name="bucketName">The pre-signed URL's bucket name.</param>
    /// <param name="baseStoragePath">The pre-signed URL's base storage path.</param>
    /// <param name="urlExpirationInMinutes">
    ///     The pre-signed URL's validity time.  <para />The default is thirty (30) minutes.
    ///     <para />
    ///     An <see cref="ArgumentOutOfRangeException" /> is thrown if the value is negative or zero.
    /// </param>
    /// <exception cref="ArgumentException">
    ///     Thrown if <paramref name="bucketName" /> is <see langword="null"/>, empty or white-space.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    ///     Thrown if <paramref name="urlExpirationInMinutes" /> is negative or zero.
    /// </exception>
    public S3PreSignedUrlGeneratorOptions(string bucketName, string baseStoragePath, int urlExpirationInMinutes = 30)
    {
        // Both checks run before any property is set, so a bad argument throws and no instance is
        // created.
        ArgumentException.ThrowIfNullOrWhiteSpace(bucketName);
        // Zero is rejected too, so a link always has at least one minute of validity; with the
        // default of 30 it stays valid for half an hour.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(urlExpirationInMinutes);

        BucketName = bucketName;
        // The base path is stored as given, without any check, so it may be empty or null.
        BaseStoragePath = baseStoragePath;
        UrlExpirationInMinutes = urlExpirationInMinutes;
    }

    /// <summary>
    /// An init setter or a with expression skips the constructor checks.
    /// </summary>
    public string BucketName { get; init; }

    public string BaseStoragePath { get; init; }

    public int UrlExpirationInMinutes { get; init; }
}

using DormeVia.Storage.Abstractions;

namespace DormeVia.Storage.Registration.Configuration;

/// <summary>
/// Settings for one bucket; also the shape of each SecondaryBuckets entry.
/// </summary>
public class StorageBucketConfiguration : IStorageConfiguration
{
    public required string BucketName { get; init; }
    public string BaseStoragePath { get; init; } = "";
    /// <summary>
    /// Gets the expiration time (in minutes) for generated pre-signed links.
    /// Defaults to 5.
    /// </summary>
    public int PreSignedLinksExpirationInMinutes { get; init; } = 5;
}

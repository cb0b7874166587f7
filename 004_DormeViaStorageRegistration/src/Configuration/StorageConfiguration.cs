/*
 * Holds the bound storage section: inherited primary bucket settings, the SDK choice, and named
 * secondary buckets.
 */
namespace DormeVia.Storage.Registration.Configuration;

public class StorageConfiguration : StorageBucketConfiguration
{
    public enum StorageSdk
    {
        S3,
        Minio,
    }
    
    /// <summary>
    /// Defaults to S3 when the setting is absent, because S3 is the enum's zero value.
    /// </summary>
    public StorageSdk Client { get; init; }
    
    /// <summary>
    /// Each key here becomes the service key of a keyed storage client and pre-signed URL
    /// generator.
    /// </summary>
    public IDictionary<string, StorageBucketConfiguration> SecondaryBuckets { get; } = new Dictionary<string, StorageBucketConfiguration>();
}

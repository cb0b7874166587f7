namespace DormeVia.Storage.Abstractions;

/// <summary>
/// The bucket settings a storage client was registered with.
/// </summary>
public interface IStorageConfiguration
{
    string BucketName { get; }

    string BaseStoragePath { get; }
}

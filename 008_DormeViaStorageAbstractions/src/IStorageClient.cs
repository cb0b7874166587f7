/*
 * Declares the operations of a client for one object storage bucket: creating the bucket, copying,
 * deleting, listing by prefix, reading, existence checks, and uploads from bytes, a file, a stream
 * or a string. Copy and every upload take an overwrite flag that defaults to true. Every operation
 * is asynchronous and accepts an optional cancellation token.
 */
namespace DormeVia.Storage.Abstractions;

/// <summary>
/// Object storage operations on one bucket; every relative path is taken under the client's base
/// storage path.
/// </summary>
public interface IStorageClient
{
    Task CopyObjectAsync(string relativePath, string destRelativePath, bool overwrite = true,
        CancellationToken cancellationToken = default);

    Task DeleteObjectAsync(string relativePath, CancellationToken cancellationToken = default);

    Task EnsureBucketExistsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<string>> ListObjectsWithPrefixAsync(string prefix,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Yields keys for await foreach, while ListObjectsWithPrefixAsync returns the whole listing as
    /// one collection.
    /// </summary>
    IAsyncEnumerable<string> ListObjectsWithPrefixStreamAsync(string prefix,
        CancellationToken cancellationToken = default);

    Task<Stream> GetObjectAsync(string relativePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload writes the object to localPath instead of returning a stream.
    /// </summary>
    Task GetObjectAsync(string relativePath, string localPath, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string relativePath, CancellationToken cancellationToken = default);

    Task UploadBytesAsync(byte[] content, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default);

    Task UploadFileAsync(string filePath, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default);

    Task UploadStreamAsync(Stream content, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default);

    Task UploadStringAsync(string content, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default);
}

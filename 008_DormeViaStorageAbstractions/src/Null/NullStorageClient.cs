/*
 * Implements the storage client as a no-op. Every method completes at once without touching any
 * storage and ignores its inputs, cancellation tokens included. Reads report nothing: listings are
 * empty, ExistsAsync is false and GetObjectAsync gives Stream.Null. As a result, code using this
 * client can run without a bucket, but nothing it writes can be read back.
 */
namespace DormeVia.Storage.Abstractions.Null;

/// <summary>
/// Storage that keeps nothing, for testing purposes: writes are dropped and every object is absent.
/// </summary>
public sealed class NullStorageClient : IStorageClient
{
    /// <summary>
    /// The overwrite flag is ignored, so copies and uploads never raise DuplicatedObjectException.
    /// </summary>
    public Task CopyObjectAsync(string relativePath, string destRelativePath, bool overwrite = true,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task DeleteObjectAsync(string relativePath, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task EnsureBucketExistsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<IReadOnlyCollection<string>> ListObjectsWithPrefixAsync(string prefix,
        CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyCollection<string>>([]);

    /// <summary>
    /// The sequence ends on its first MoveNextAsync without yielding any key.
    /// </summary>
    public IAsyncEnumerable<string> ListObjectsWithPrefixStreamAsync(string prefix,
        CancellationToken cancellationToken = default) => AsyncEnumerable.Empty<string>();

    /// <summary>
    /// Returns an empty readable stream rather than throwing ObjectNotFoundException, even though
    /// ExistsAsync reports every object absent.
    /// </summary>
    public Task<Stream> GetObjectAsync(string relativePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(Stream.Null);

    /// <summary>
    /// No file is created at localPath.
    /// </summary>
    public Task GetObjectAsync(string relativePath, string localPath, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Stays false even right after an upload to the same path.
    /// </summary>
    public Task<bool> ExistsAsync(string relativePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task UploadBytesAsync(byte[] content, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task UploadFileAsync(string filePath, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task UploadStreamAsync(Stream content, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task UploadStringAsync(string content, string relativePath, bool overwrite = true,
        CancellationToken cancellationToken = default) => Task.CompletedTask;
}

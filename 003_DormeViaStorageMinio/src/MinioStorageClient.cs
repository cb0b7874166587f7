/*
 * Stores, reads, lists, copies and deletes objects in one MinIO bucket. Methods that take a path
 * prefix it with the configured base storage path through StoragePath.Combine and log the call,
 * and most of them turn MinioException into StorageException. A missing object surfaces as false
 * from ExistsAsync or as ObjectNotFoundException from the reads. The byte, file and string uploads
 * all funnel into UploadStreamAsync, and both reads go through the private GetObject helper.
 */
using System.Runtime.CompilerServices;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Minio.Configuration;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using ObjectNotFoundException = DormeVia.Storage.Abstractions.ObjectNotFoundException;

namespace DormeVia.Storage.Minio;

/// <summary>
/// IStorageClient over a MinIO client, with the rules of S3StorageClient: keys are prefixed with
/// the base storage path, SDK errors surface as StorageException.
/// </summary>
public sealed partial class MinioStorageClient : IStorageClient
{
  private readonly ILogger<MinioStorageClient> _logger;
  private readonly IMinioClient _minioClient;
  /// <summary>
  /// Bucket and base path are fixed at construction, so every call works in this one bucket under
  /// one prefix.
  /// </summary>
  private readonly string _bucketName;
  private readonly string _baseStoragePath;

  public MinioStorageClient(ILogger<MinioStorageClient> logger, IMinioClient minioClient, MinioStorageOptions options)
  {
    _logger = logger;
    _minioClient = minioClient;
    _bucketName = options.BucketName;
    _baseStoragePath = options.BaseStoragePath;
  }

  /// <summary>
  /// With overwrite false and the destination present, DuplicatedObjectException is thrown and
  /// nothing is copied. The check runs before the paths are prefixed because ExistsAsync adds the
  /// base path itself; moved below, it would receive an already-prefixed path and prefix it again.
  /// </summary>
  public async Task CopyObjectAsync(string relativePath, string destRelativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    ArgumentException.ThrowIfNullOrWhiteSpace(destRelativePath);
    if (!overwrite && await ExistsAsync(destRelativePath, cancellationToken))
    {
      throw new DuplicatedObjectException();
    }

    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);
    destRelativePath = StoragePath.Combine(_baseStoragePath, destRelativePath);
    LogCopyObject(_logger, relativePath, destRelativePath, overwrite, _bucketName);
    try
    {
      // Source and destination are both in this bucket: CopyObjectArgs names the destination and
      // CopySourceObjectArgs the source.
      var args = new CopyObjectArgs()
        .WithBucket(_bucketName)
        .WithObject(destRelativePath)
        .WithCopyObjectSource(new CopySourceObjectArgs().WithBucket(_bucketName).WithObject(relativePath));
      await _minioClient.CopyObjectAsync(args, cancellationToken);
    }
    catch (MinioException e)
    {
      LogErrorOnCopyObject(_logger, e, relativePath, destRelativePath, _bucketName);
      throw new StorageException("Couldn't copy the object on Minio.", e);
    }
  }

  public async Task DeleteObjectAsync(string relativePath, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);

    LogDeleteObject(_logger, relativePath, _bucketName);
    try
    {
      await _minioClient.RemoveObjectAsync(
        new RemoveObjectArgs().WithBucket(_bucketName).WithObject(relativePath), cancellationToken);
    }
    catch (MinioException e)
    {
      LogErrorOnDeleteObject(_logger, e, relativePath, _bucketName);
      throw new StorageException("Failed to delete the object.", e);
    }
  }

  /// <summary>
  /// Creates the bucket only when the existence check reports it missing. Both calls share one
  /// catch, so a failure in either becomes StorageException. No path is involved, so the base
  /// storage path plays no part.
  /// </summary>
  public async Task EnsureBucketExistsAsync(CancellationToken cancellationToken = default)
  {
    LogEnsureBucketExists(_logger, _bucketName);
    try
    {
      if (!await _minioClient.BucketExistsAsync(new BucketExistsArgs().WithBucket(_bucketName), cancellationToken))
      {
        await _minioClient.MakeBucketAsync(new MakeBucketArgs().WithBucket(_bucketName), cancellationToken);
      }
    }
    catch (MinioException e)
    {
      LogErrorOnEnsureBucketExists(_logger, e, _bucketName);
      throw new StorageException("Failed to ensure the bucket exists.", e);
    }
  }

  /// <summary>
  /// Collects keys into a list and stops at 10,000, so a prefix matching more returns only the
  /// first 10,000 the SDK yields. Keys are returned as ListObjects gives them, with no base path
  /// removed.
  /// </summary>
  public async Task<IReadOnlyCollection<string>> ListObjectsWithPrefixAsync(string prefix,
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
    prefix = StoragePath.Combine(_baseStoragePath, prefix);

    LogListObjectsWithPrefix(_logger, _bucketName, prefix);
    try
    {
      return await ListObjects(prefix, cancellationToken).Take(10_000).ToListAsync(cancellationToken);
    }
    catch (MinioException e)
    {
      LogErrorOnListObjectsWithPrefix(_logger, e, _bucketName, prefix);
      throw new StorageException("Failed to get the list of files.", e);
    }
  }

  /// <summary>
  /// Streams every matching key without the 10,000 cap. As an async iterator, its argument check
  /// and log line run only when enumeration starts, and with no catch, a MinioException reaches the
  /// caller unwrapped while enumerating.
  /// </summary>
  public async IAsyncEnumerable<string> ListObjectsWithPrefixStreamAsync(string prefix,
    [EnumeratorCancellation] CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
    prefix = StoragePath.Combine(_baseStoragePath, prefix);

    LogListObjectsWithPrefix(_logger, _bucketName, prefix);
    await foreach (var key in ListObjects(prefix, cancellationToken))
    {
      yield return key;
    }
  }

  /// <summary>
  /// Buffers the whole object in memory: the SDK's callback copies its response stream into a
  /// MemoryStream. That stream is rewound to 0 so the caller reads from the start, and the caller
  /// owns it. The label "stream" stands in for the local path in the logs.
  /// </summary>
  public async Task<Stream> GetObjectAsync(string relativePath, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);

    LogGetObject(_logger, relativePath, "stream", _bucketName);
    var content = new MemoryStream();
    await GetObject(relativePath, "stream",
      new GetObjectArgs().WithCallbackStream((stream, token) => stream.CopyToAsync(content, token)),
      cancellationToken);
    content.Position = 0;
    return content;
  }

  /// <summary>
  /// The SDK writes the object to localPath. The method is not async, so the argument checks throw
  /// straight from the call rather than through the returned task.
  /// </summary>
  public Task GetObjectAsync(string relativePath, string localPath, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);

    LogGetObject(_logger, relativePath, localPath, _bucketName);
    return GetObject(relativePath, localPath, new GetObjectArgs().WithFile(localPath), cancellationToken);
  }

  /// <summary>
  /// Answers by fetching the object's metadata: success means present, the SDK's not-found
  /// exception means absent, and any other MinioException becomes StorageException. The prefix is
  /// added here, so callers in this class pass unprefixed paths.
  /// </summary>
  public async Task<bool> ExistsAsync(string relativePath, CancellationToken cancellationToken = default)
  {
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);

    LogCheckObjectExists(_logger, relativePath, _bucketName);
    try
    {
      await _minioClient.StatObjectAsync(
        new StatObjectArgs().WithBucket(_bucketName).WithObject(relativePath), cancellationToken);
      return true;
    }
    catch (global::Minio.Exceptions.ObjectNotFoundException)
    {
      LogObjectNotFound(_logger, relativePath, _bucketName);
      return false;
    }
    catch (MinioException e)
    {
      LogErrorOnCheckObjectExists(_logger, e, relativePath, _bucketName);
      throw new StorageException("Failed to find the object on Minio.", e);
    }
  }

  /// <summary>
  /// The MemoryStream over the array is seekable and starts at 0, so UploadStreamAsync sends it
  /// directly with its full length.
  /// </summary>
  public async Task UploadBytesAsync(byte[] content, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(content);
    using var stream = new MemoryStream(content);
    await UploadStreamAsync(stream, relativePath, overwrite, cancellationToken);
  }

  /// <summary>
  /// File.OpenRead gives a seekable stream, so the file is sent without buffering and is closed
  /// once the upload ends.
  /// </summary>
  public async Task UploadFileAsync(string filePath, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    await using var stream = File.OpenRead(filePath);
    await UploadStreamAsync(stream, relativePath, overwrite, cancellationToken);
  }

  /// <summary>
  /// The stream is not disposed here, so the caller keeps ownership. The existence check precedes
  /// the prefixing for the same reason as in CopyObjectAsync, and the log line records the path
  /// before the prefix.
  /// </summary>
  public async Task UploadStreamAsync(Stream content, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(content);
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    LogPutObject(_logger, relativePath, overwrite, _bucketName);
    if (!overwrite && await ExistsAsync(relativePath, cancellationToken))
    {
      throw new DuplicatedObjectException();
    }

    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);
    try
    {
      // The SDK needs the size up front; a stream that cannot seek is read into memory first,
      // and a seekable one is sent from its current position.
      var data = content;
      if (!content.CanSeek)
      {
        data = new MemoryStream();
        await content.CopyToAsync(data, cancellationToken);
        data.Position = 0;
      }

      // Size is the bytes left from the current position: a seekable 1,000-byte stream at position
      // 200 sends 800, while a buffered copy was rewound, so its size is its full length.
      var args = new PutObjectArgs()
        .WithBucket(_bucketName)
        .WithObject(relativePath)
        .WithStreamData(data)
        .WithObjectSize(data.Length - data.Position);
      await _minioClient.PutObjectAsync(args, cancellationToken);
    }
    catch (MinioException e)
    {
      LogErrorOnPutObject(_logger, e, relativePath, _bucketName);
      throw new StorageException("Failed to upload the object to Minio.", e);
    }
  }

  /// <summary>
  /// Encodes the text as UTF-8 without a byte order mark, then uploads it like any other stream.
  /// </summary>
  public async Task UploadStringAsync(string content, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
    await UploadStreamAsync(stream, relativePath, overwrite, cancellationToken);
  }

  /// <summary>
  /// Recursive listing returns every key under the prefix at any depth; the match is a plain string
  /// prefix, so "a/b" also matches "a/bc/x".
  /// </summary>
  private IAsyncEnumerable<string> ListObjects(string prefix, CancellationToken cancellationToken) =>
    _minioClient.ListObjectsEnumAsync(
        new ListObjectsArgs().WithBucket(_bucketName).WithPrefix(prefix).WithRecursive(true), cancellationToken)
      .Select(item => item.Key);

  /// <summary>
  /// Shared by both reads: sets the bucket and the already-prefixed object on the args the caller
  /// prepared. It maps the SDK's not-found exception to the storage abstraction's
  /// ObjectNotFoundException, which carries no inner exception. localPath only labels the log
  /// lines.
  /// </summary>
  private async Task GetObject(string relativePath, string localPath, GetObjectArgs args,
    CancellationToken cancellationToken)
  {
    try
    {
      await _minioClient.GetObjectAsync(args.WithBucket(_bucketName).WithObject(relativePath), cancellationToken);
    }
    catch (global::Minio.Exceptions.ObjectNotFoundException)
    {
      LogObjectNotFound(_logger, relativePath, _bucketName);
      throw new ObjectNotFoundException();
    }
    catch (MinioException e)
    {
      LogErrorOnGetObject(_logger, e, relativePath, localPath, _bucketName);
      throw new StorageException("Failed to get the object on Minio.", e);
    }
  }

  /// <summary>
  /// Event ids 1 to 15 are unique within this class. The generator binds template placeholders to
  /// parameters by name, so the listing methods taking bucketName before prefix does not disturb
  /// their messages.
  /// </summary>
  [LoggerMessage(1, LogLevel.Information,
    "Object {objectRelativePath} was not found on Minio (bucket {bucketName}).")]
  public static partial void LogObjectNotFound(ILogger logger, string objectRelativePath, string bucketName);

  [LoggerMessage(2, LogLevel.Debug, "Copying object {objectRelativePath} to {objectDestRelativePath} with overwrite={overwrite} on Minio (bucket {bucketName}).")]
  public static partial void LogCopyObject(ILogger logger, string objectRelativePath, string objectDestRelativePath,
    bool overwrite, string bucketName);

  [LoggerMessage(3, LogLevel.Error,
    "Error copying object {objectRelativePath} to {objectDestRelativePath} on Minio (bucket {bucketName}).")]
  public static partial void LogErrorOnCopyObject(ILogger logger, Exception exception, string objectRelativePath,
    string objectDestRelativePath, string bucketName);

  [LoggerMessage(4, LogLevel.Debug, "Deleting object {objectRelativePath} on Minio (bucket {bucketName}).")]
  public static partial void LogDeleteObject(ILogger logger, string objectRelativePath, string bucketName);

  [LoggerMessage(5, LogLevel.Error, "Error deleting object {objectRelativePath} on Minio (bucket {bucketName}).")]
  public static partial void LogErrorOnDeleteObject(ILogger logger, Exception exception, string objectRelativePath,
    string bucketName);

  [LoggerMessage(6, LogLevel.Debug, "Ensuring bucket {bucketName} exists on Minio.")]
  public static partial void LogEnsureBucketExists(ILogger logger, string bucketName);

  [LoggerMessage(7, LogLevel.Error, "Error ensuring bucket {bucketName} on Minio.")]
  public static partial void LogErrorOnEnsureBucketExists(ILogger logger, Exception exception, string bucketName);

  [LoggerMessage(8, LogLevel.Debug, "Listing objects with prefix {prefix} on Minio (bucket {bucketName}).")]
  public static partial void LogListObjectsWithPrefix(ILogger logger, string bucketName, string prefix);

  [LoggerMessage(9, LogLevel.Error, "Error listing objects with prefix {prefix} on Minio (bucket {bucketName}).")]
  public static partial void LogErrorOnListObjectsWithPrefix(ILogger logger, Exception exception, string bucketName,
    string prefix);

  [LoggerMessage(10, LogLevel.Debug,
    "Getting object {objectRelativePath} on Minio (local path {filePathToSaveObjectTo}) (bucket {bucketName}).")]
  public static partial void LogGetObject(ILogger logger, string objectRelativePath, string filePathToSaveObjectTo,
    string bucketName);

  [LoggerMessage(11, LogLevel.Error,
    "Error getting object {objectRelativePath} on Minio (local path {filePathToSaveObjectTo}) (bucket {bucketName}).")]
  public static partial void LogErrorOnGetObject(ILogger logger, Exception exception, string objectRelativePath,
    string filePathToSaveObjectTo, string bucketName);

  [LoggerMessage(12, LogLevel.Debug, "Checking if object {relativePath} exists on Minio (bucket {bucketName}).")]
  public static partial void LogCheckObjectExists(ILogger logger, string relativePath, string bucketName);

  [LoggerMessage(13, LogLevel.Error, "Error checking if object {relativePath} exists on Minio (bucket {bucketName}).")]
  public static partial void LogErrorOnCheckObjectExists(ILogger logger, Exception exception, string relativePath,
    string bucketName);

  [LoggerMessage(14, LogLevel.Debug, "Putting object {relativePath} with overwrite={overwrite} on Minio (bucket {bucketName}).")]
  public static partial void LogPutObject(ILogger logger, string relativePath, bool overwrite, string bucketName);

  [LoggerMessage(15, LogLevel.Error, "Error putting object {relativePath} on Minio (bucket {bucketName}).")]
  public static partial void LogErrorOnPutObject(ILogger logger, Exception exception, string relativePath,
    string bucketName);
}

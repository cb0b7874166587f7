/*
 * Implements IStorageClient on a single Amazon S3 bucket, with every caller path placed under a
 * configured base path through StoragePath.Combine before it becomes an S3 key. Copy, delete, get,
 * exists, list and upload calls each build one SDK request, log it, and turn AmazonS3Exception
 * into StorageException; a missing object becomes ObjectNotFoundException or, for ExistsAsync,
 * false. The overwrite guard on copy and upload calls ExistsAsync first, which applies the base
 * path itself, so those callers hand it the uncombined path. Every upload variant funnels into
 * UploadAsync, which adds the base path to the request key and sends it with TransferUtility.
 */
using System.Net;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Aws.Configuration;
using Microsoft.Extensions.Logging;

namespace DormeVia.Storage.Aws;

public sealed partial class S3StorageClient : IStorageClient
{
  private ILogger<S3StorageClient> _logger;
  private IAmazonS3 _s3Client;
  private readonly string _bucketName;
  private readonly string _baseStoragePath;
  private readonly ushort _listDirectoryPageSize;

  public S3StorageClient(
    ILogger<S3StorageClient> logger, IAmazonS3 s3Client, S3StorageOptions options)
  {
    _logger = logger;
    _s3Client = s3Client;
    // Option values are copied once here, so later changes to the options object do not reach this
    // client.
    _bucketName = options.BucketName;
    _baseStoragePath = options.BaseStoragePath;
    // Used as MaxKeys on every list request, so it sets the page size of both listing methods.
    _listDirectoryPageSize = options.ListDirectoryPageSize;
  }

  public async Task CopyObjectAsync(string relativePath, string destRelativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    ArgumentException.ThrowIfNullOrWhiteSpace(destRelativePath);
    // Kept because ExistsAsync adds the base path on its own; passing it the combined destination
    // would apply the base path a second time.
    var originalDestRelativePath = destRelativePath;
    // StoragePath.Combine joins with "/" on every host and keeps a path that starts with a
    // separator under the base path.
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);
    destRelativePath = StoragePath.Combine(_baseStoragePath, destRelativePath);

    LogCopyObject(_logger, relativePath, destRelativePath, overwrite, _bucketName);
    try
    {
      // DuplicatedObjectException is not an AmazonS3Exception, so it leaves the method unwrapped;
      // the same holds for the StorageException thrown on a non-OK status below.
      if (!overwrite)
      {
        var objectExists = await ExistsAsync(originalDestRelativePath, cancellationToken);
        if (objectExists)
        {
          throw new DuplicatedObjectException();
        }
      }

      // Source and destination share the one configured bucket; only the keys differ.
      CopyObjectRequest copyObjectRequest = new()
      {
        SourceBucket = _bucketName,
        SourceKey = relativePath,
        DestinationBucket = _bucketName,
        DestinationKey = destRelativePath
      };

      var response = await _s3Client.CopyObjectAsync(copyObjectRequest, cancellationToken);
      if (response.HttpStatusCode != HttpStatusCode.OK)
      {
        StorageException exception = new("Couldn't copy the object on S3.");
        LogErrorOnCopyObject(_logger, exception, relativePath, destRelativePath, _bucketName);
        throw exception;
      }
    }
    catch (AmazonS3Exception e)
    {
      // Both the logged and the thrown error use the combined keys, not the caller's paths.
      LogErrorOnCopyObject(_logger, e, relativePath, destRelativePath, _bucketName);
      throw new StorageException("Couldn't copy the object on S3.", e);
    }
  }

  public async Task DeleteObjectAsync(string relativePath, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);

    var objectRequest = new DeleteObjectRequest
    {
      BucketName = _bucketName,
      Key = relativePath
    };

    LogDeleteObject(_logger, relativePath, _bucketName);
    try
    {
      var response = await _s3Client.DeleteObjectAsync(objectRequest, cancellationToken);
      // ObjectNotFoundException thrown here passes the catch below unchanged, because only
      // AmazonS3Exception is caught.
      if (response.HttpStatusCode == HttpStatusCode.NotFound)
      {
        throw new ObjectNotFoundException();
      }

      // Both 200 and 204 count as success, since a successful S3 delete can answer with either
      // status.
      if (response.HttpStatusCode is not (HttpStatusCode.OK or HttpStatusCode.NoContent))
      {
        StorageException exception = new("Failed to delete the object on S3.");
        LogErrorOnDeleteObject(_logger, exception, relativePath, _bucketName);
        throw exception;
      }
    }
    catch (AmazonS3Exception e)
    {
      LogErrorOnDeleteObject(_logger, e, relativePath, _bucketName);
      throw new StorageException("Failed to delete the object.", e);
    }
  }

  public async Task EnsureBucketExistsAsync(CancellationToken cancellationToken = default)
  {
    LogEnsureBucketExists(_logger, _bucketName);
    try
    {
      // The SDK extension call checks the bucket and creates it when absent; only S3 errors are
      // wrapped.
      await _s3Client.EnsureBucketExistsAsync(_bucketName);
    }
    catch (AmazonS3Exception e)
    {
      LogErrorOnEnsureBucketExists(_logger, e, _bucketName);
      throw new StorageException("Failed to ensure the bucket exists.", e);
    }
  }

  public async Task<IReadOnlyCollection<string>> ListObjectsWithPrefixAsync(string prefix,
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
    prefix = StoragePath.Combine(_baseStoragePath, prefix);

    LogListObjectsWithPrefix(_logger, _bucketName, prefix);
    // Filled page by page; the caller gets this list as a read-only collection.
    List<string> bucketObjects = [];

    try
    {
      ListObjectsV2Request request = new()
      {
        BucketName = _bucketName,
        Prefix = prefix,
        MaxKeys = _listDirectoryPageSize
      };

      // Each pass fetches one page and feeds its continuation token back into the same request, so
      // the next call resumes where the last one stopped.
      do
      {
        var response = await _s3Client.ListObjectsV2Async(request, cancellationToken);
        bucketObjects.AddRange(response.S3Objects.Select(o => o.Key));

        request.ContinuationToken = response.NextContinuationToken;
      } while (bucketObjects.Count < 10_000 && request.ContinuationToken != null);
    }
    catch (AmazonS3Exception e)
    {
      LogErrorOnListObjectsWithPrefix(_logger, e, _bucketName, prefix);
      throw new StorageException("Failed to get the list of files.", e);
    }

    return bucketObjects;
  }

  /// <summary>
  /// Unlike the list-returning variant, this enumerator has no 10,000 cap and lets
  /// AmazonS3Exception from the SDK reach the caller unwrapped.
  /// </summary>
  public async IAsyncEnumerable<string> ListObjectsWithPrefixStreamAsync(string prefix,
    [System.Runtime.CompilerServices.EnumeratorCancellation]
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
    prefix = StoragePath.Combine(_baseStoragePath, prefix);
    
    // Built before the first iteration, so argument checks and path combining run only when
    // enumeration starts, as the method is an async iterator.
    ListObjectsV2Request request = new()
    {
      BucketName = _bucketName,
      Prefix = prefix,
      MaxKeys = _listDirectoryPageSize
    };
    
    LogListObjectsWithPrefix(_logger, _bucketName, prefix);

    do
    {
      var response = await _s3Client.ListObjectsV2Async(request, cancellationToken);
      foreach (var o in response.S3Objects.Select(o => o.Key))
      {
        // Cancellation is checked before each key is yielded; breaking here ends the page loop
        // too, because the loop condition tests the same token, so enumeration stops quietly
        // instead of throwing.
        if (cancellationToken.IsCancellationRequested)
        {
          break;
        }

        yield return o;
      }

      // A null continuation token means the last page was read.
      request.ContinuationToken = response.NextContinuationToken;
    } while (request.ContinuationToken != null && !cancellationToken.IsCancellationRequested);
  }

  public async Task<Stream> GetObjectAsync(string relativePath, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);

    // The literal "stream" fills the local-path slot of the shared log message, since this
    // overload writes no file.
    LogGetObject(_logger, relativePath, "stream", _bucketName);
    var objectRequest = new GetObjectRequest
    {
      BucketName = _bucketName,
      Key = relativePath
    };

    try
    {
      var response = await _s3Client.GetObjectAsync(objectRequest, cancellationToken);
      // The response body is returned without disposing the response, so the caller owns the
      // stream and must dispose it.
      return response.ResponseStream;
    }
    catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
    {
      LogObjectNotFound(_logger, relativePath, _bucketName);
      throw new ObjectNotFoundException();
    }
    catch (AmazonS3Exception e)
    {
      LogErrorOnGetObject(_logger, e, relativePath, "stream", _bucketName);
      throw new StorageException("Failed to get the object on S3.", e);
    }
  }

  public async Task GetObjectAsync(string relativePath, string localPath,
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
    ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);

    LogGetObject(_logger, relativePath, localPath, _bucketName);
    var objectRequest = new GetObjectRequest
    {
      BucketName = _bucketName,
      Key = relativePath
    };

    try
    {
      // The response is disposed only after the whole body has been written to disk.
      using var response = await _s3Client.GetObjectAsync(objectRequest, cancellationToken);
      // The false argument means replace, not append, so an existing file at localPath is
      // overwritten.
      await response.WriteResponseStreamToFileAsync(localPath, false, cancellationToken);
    }
    catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
    {
      LogObjectNotFound(_logger, relativePath, _bucketName);
      throw new ObjectNotFoundException();
    }
    catch (AmazonS3Exception e)
    {
      LogErrorOnGetObject(_logger, e, relativePath, localPath, _bucketName);
      throw new StorageException("Failed to get the object on S3.", e);
    }
  }

  public async Task<bool> ExistsAsync(string relativePath, CancellationToken cancellationToken = default)
  {
    // This method runs no argument check before combining, unlike the other public methods.
    relativePath = StoragePath.Combine(_baseStoragePath, relativePath);
    var objectRequest = new GetObjectMetadataRequest
    {
      BucketName = _bucketName,
      Key = relativePath
    };

    LogCheckObjectExists(_logger, relativePath, _bucketName);
    try
    {
      // A metadata (HEAD) request is used so that existence is tested without downloading the
      // body.
      var response = await _s3Client.GetObjectMetadataAsync(objectRequest, cancellationToken);
      // Any status other than 200 that comes back without an exception also yields false.
      return response.HttpStatusCode == HttpStatusCode.OK;
    }
    catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
    {
      LogObjectNotFound(_logger, relativePath, _bucketName);
      return false;
    }
    catch (AmazonS3Exception e)
    {
      LogErrorOnCheckObjectExists(_logger, e, relativePath, _bucketName);
      throw new StorageException("Failed to find the object on S3.", e);
    }
  }

  /// <summary>
  /// Awaited rather than returned directly because the MemoryStream it creates must stay open until
  /// the upload completes; the using disposes it only afterwards.
  /// </summary>
  public async Task UploadBytesAsync(byte[] content, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(content);
    ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

    using var stream = new MemoryStream(content);
    var request = new TransferUtilityUploadRequest
    {
      BucketName = _bucketName,
      Key = relativePath,
      InputStream = stream,
      CannedACL = S3CannedACL.Private
    };
    await UploadAsync(request, overwrite, cancellationToken);
  }

  public Task UploadFileAsync(string filePath, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    // The caller's path is passed unchanged; UploadAsync adds the base path.
    var request = new TransferUtilityUploadRequest
    {
      BucketName = _bucketName,
      Key = relativePath,
      FilePath = filePath,
      CannedACL = S3CannedACL.Private
    };

    return UploadAsync(request, overwrite, cancellationToken);
  }

  /// <summary>
  /// The caller's stream is not disposed here; ownership stays with the caller, which is why the
  /// task can be returned without awaiting.
  /// </summary>
  public Task UploadStreamAsync(Stream content, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    var request = new TransferUtilityUploadRequest
    {
      BucketName = _bucketName,
      Key = relativePath,
      InputStream = content,
      CannedACL = S3CannedACL.Private
    };

    return UploadAsync(request, overwrite, cancellationToken);
  }

  public async Task UploadStringAsync(string content, string relativePath, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    // The text is stored as UTF-8 bytes; the stream is awaited and disposed the same way as in
    // UploadBytesAsync.
    using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
    var request = new TransferUtilityUploadRequest
    {
      BucketName = _bucketName,
      Key = relativePath,
      InputStream = stream,
      CannedACL = S3CannedACL.Private
    };

    await UploadAsync(request, overwrite, cancellationToken);
  }

  public async Task UploadAsync(TransferUtilityUploadRequest request, bool overwrite = true,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    // Logged before the base path is applied, so this entry shows the caller's key while the error
    // entry below shows the combined one.
    LogPutObject(_logger, request.Key, overwrite, _bucketName);
    try
    {
      if (!overwrite)
      {
        // Checked while request.Key still holds the caller's path, since ExistsAsync applies the
        // base path itself.
        var objectExists = await ExistsAsync(request.Key, cancellationToken);
        if (objectExists)
        {
          throw new DuplicatedObjectException();
        }
      }

      // This changes the caller's request object: after the call its Key holds the combined path.
      request.Key = StoragePath.Combine(_baseStoragePath, request.Key);
      // A new TransferUtility is created over the shared client for each upload and disposed when
      // the upload ends.
      using var fileTransferUtility = new TransferUtility(_s3Client);
      await fileTransferUtility.UploadAsync(request, cancellationToken);
    }
    catch (AmazonS3Exception e)
    {
      LogErrorOnPutObject(_logger, e, request.Key, _bucketName);
      throw new StorageException("Failed to upload the object to S3.", e);
    }
  }

  /// <summary>
  /// Source-generated log methods, each with a fixed event id from 1 to 15; placeholders are bound
  /// to parameters by name, so parameter order may differ from template order.
  /// </summary>
  [LoggerMessage(1, LogLevel.Information,
    "Object {objectRelativePath} was not found on S3 (bucket {bucketName}).")]
  public static partial void LogObjectNotFound(ILogger logger, string objectRelativePath, string bucketName);

  [LoggerMessage(2, LogLevel.Debug, "Copying object {objectRelativePath} to {objectDestRelativePath} with overwrite={overwrite} on S3 (bucket {bucketName}).")]
  public static partial void LogCopyObject(ILogger logger, string objectRelativePath, string objectDestRelativePath,
    bool overwrite, string bucketName);

  [LoggerMessage(3, LogLevel.Error,
    "Error copying object {objectRelativePath} to {objectDestRelativePath} on S3 (bucket {bucketName}).")]
  public static partial void LogErrorOnCopyObject(ILogger logger, Exception exception, string objectRelativePath,
    string objectDestRelativePath, string bucketName);

  [LoggerMessage(4, LogLevel.Debug, "Deleting object {objectRelativePath} on S3 (bucket {bucketName}).")]
  public static partial void LogDeleteObject(ILogger logger, string objectRelativePath, string bucketName);

  [LoggerMessage(5, LogLevel.Error, "Error deleting object {objectRelativePath} on S3 (bucket {bucketName}).")]
  public static partial void LogErrorOnDeleteObject(ILogger logger, Exception exception, string objectRelativePath,
    string bucketName);

  [LoggerMessage(6, LogLevel.Debug, "Ensuring bucket {bucketName} exists on S3.")]
  public static partial void LogEnsureBucketExists(ILogger logger, string bucketName);

  [LoggerMessage(7, LogLevel.Error, "Error ensuring bucket {bucketName} on S3.")]
  public static partial void LogErrorOnEnsureBucketExists(ILogger logger, Exception exception, string bucketName);

  /// <summary>
  /// Parameter order is bucket then prefix, and the call sites pass them in that order.
  /// </summary>
  [LoggerMessage(8, LogLevel.Debug, "Listing objects with prefix {prefix} on S3 (bucket {bucketName}).")]
  public static partial void LogListObjectsWithPrefix(ILogger logger, string bucketName, string prefix);

  [LoggerMessage(9, LogLevel.Error, "Error listing objects with prefix {prefix} on S3 (bucket {bucketName}).")]
  public static partial void LogErrorOnListObjectsWithPrefix(ILogger logger, Exception exception, string bucketName,
    string prefix);

  [LoggerMessage(10, LogLevel.Debug,
    "Getting object {objectRelativePath} on S3 (local path {filePathToSaveObjectTo}) (bucket {bucketName}).")]
  public static partial void LogGetObject(ILogger logger, string objectRelativePath, string filePathToSaveObjectTo,
    string bucketName);

  [LoggerMessage(11, LogLevel.Error,
    "Error getting object {objectRelativePath} on S3 (local path {filePathToSaveObjectTo}) (bucket {bucketName}).")]
  public static partial void LogErrorOnGetObject(ILogger logger, Exception exception, string objectRelativePath,
    string filePathToSaveObjectTo, string bucketName);

  [LoggerMessage(12, LogLevel.Debug, "Checking if object {relativePath} exists on S3 (bucket {bucketName}).")]
  public static partial void LogCheckObjectExists(ILogger logger, string relativePath, string bucketName);

  [LoggerMessage(13, LogLevel.Error, "Error checking if object {relativePath} exists on S3 (bucket {bucketName}).")]
  public static partial void LogErrorOnCheckObjectExists(ILogger logger, Exception exception, string relativePath,
    string bucketName);

  [LoggerMessage(14, LogLevel.Debug, "Putting object {relativePath} with overwrite={overwrite} on S3 (bucket {bucketName}).")]
  public static partial void LogPutObject(ILogger logger, string relativePath, bool overwrite, string bucketName);

  [LoggerMessage(15, LogLevel.Error, "Error putting object {relativePath} on S3 (bucket {bucketName}).")]
  public static partial void LogErrorOnPutObject(ILogger logger, Exception exception, string relativePath,
    string bucketName);
}

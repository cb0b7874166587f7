/*
 * Issues time-limited MinIO URLs for reading or writing one object in a fixed bucket. Both public
 * methods take the same path: check the object path and expiry, put the configured base path in
 * front, log at debug level, ask the client for a pre-signed GET or PUT URL, and parse the reply
 * as an absolute Uri. Any MinioException, including an unparseable reply, is logged at error level
 * and rethrown as a StorageException.
 */
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Minio.Configuration;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.Exceptions;
using Minio.DataModel.Args;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DormeVia.Storage.Minio;

public sealed partial class MinioPreSignedUrlGenerator : IPreSignedUrlGenerator
{
    private readonly ILogger<MinioPreSignedUrlGenerator> _logger;
    private readonly IMinioClient _minioClient;
    private readonly string _bucketName;
    private readonly string? _baseStoragePath;
    private readonly TimeSpan _defaultExpiration;

    public MinioPreSignedUrlGenerator(
        ILogger<MinioPreSignedUrlGenerator> logger,
        IMinioClient minioClient,
        MinioPreSignedStorageOptions options)
    {
        _logger = logger;
        _minioClient = minioClient;
        _bucketName = options.BucketName;
        _baseStoragePath = options.BaseStoragePath;
        // UrlExpirationInMinutes becomes the expiry used when a caller passes none. For example, a
        // value of 15 gives 900 seconds in the signed request.
        _defaultExpiration = TimeSpan.FromMinutes(options.UrlExpirationInMinutes);
    }

    public async Task<Uri> GenerateDownloadUrlAsync(string relativePath, TimeSpan? expiration = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        expiration ??= _defaultExpiration;
        // The default is filled in before this check. A configured expiry of zero or less
        // therefore fails here on every call that omits one.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(expiration.Value, TimeSpan.Zero, "Expiration must be positive.");

        // An empty base path still combines harmlessly; only null skips it. The key is joined
        // with "/" on every host, and a path that starts with "/" stays under the base.
        if (_baseStoragePath != null)
        {
            relativePath = StoragePath.Combine(_baseStoragePath, relativePath);
        }

        LogGeneratePreSignedUrl(_logger, "download", relativePath, _bucketName);

        try
        {
            var args = new PresignedGetObjectArgs()
                .WithBucket(_bucketName)
                .WithObject(relativePath)
                .WithExpiry(Convert.ToInt32(expiration.Value.TotalSeconds));

            var urlString = await _minioClient.PresignedGetObjectAsync(args);
            if (Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
            {
                return uri;
            }

            // This is thrown as a MinioException inside the try, so the catch below logs and wraps
            // it like any failure from the service.
            throw new MinioException("Minio returned an invalid URI.");
        }
        catch (MinioException ex)
        {
            // The logged path is the combined one, so the log shows the full object key that was
            // being signed.
            LogErrorOnGeneratePreSignedUrl(_logger, ex, "download", relativePath, _bucketName);
            throw new StorageException("Failed to get PreSigned url from S3.", ex);
        }
    }

    public async Task<Uri> GenerateUploadUrlAsync(string relativePath, TimeSpan? expiration = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        expiration ??= _defaultExpiration;
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(expiration.Value, TimeSpan.Zero, "Expiration must be positive.");

        if (_baseStoragePath != null)
        {
            relativePath = StoragePath.Combine(_baseStoragePath, relativePath);
        }

        LogGeneratePreSignedUrl(_logger, "upload", relativePath, _bucketName);

        try
        {
            // This follows the same steps as the download method but signs a PUT, so the holder of
            // the URL can write the object at this key.
            var args = new PresignedPutObjectArgs()
                .WithBucket(_bucketName)
                .WithObject(relativePath)
                .WithExpiry(Convert.ToInt32(expiration.Value.TotalSeconds));

            var urlString = await _minioClient.PresignedPutObjectAsync(args);
            if (Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
            {
                return uri;
            }

            throw new MinioException("Minio returned an invalid URI.");
        }
        catch (MinioException ex)
        {
            LogErrorOnGeneratePreSignedUrl(_logger, ex, "upload", relativePath, _bucketName);
            throw new StorageException("Failed to get PreSigned url from S3.", ex);
        }
    }

    /// <summary>
    /// These logging methods are source-generated. Event IDs 1 and 2 separate the debug message at
    /// the start from the error message on failure.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Generating Minio pre-signed {operation} URL for {objectRelativePath} (bucket: {bucketName}).")]
    public static partial void LogGeneratePreSignedUrl(ILogger logger, string operation, string objectRelativePath, string bucketName);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error, Message = "Failed to generate Minio pre-signed {operation} URL for {objectRelativePath} (bucket: {bucketName}).")]
    public static partial void LogErrorOnGeneratePreSignedUrl(ILogger logger, Exception ex, string operation, string objectRelativePath, string bucketName);
}

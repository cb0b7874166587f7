/*
 * Produces time-limited S3 URLs for downloading (GET) or uploading (PUT) one object. Both public
 * methods fill in the configured default lifetime when none is given and pass control to one
 * private helper. That helper checks its inputs, places the key under the base storage path, asks
 * the S3 client to sign the request and parses the result. Bucket, base path and default lifetime
 * are read once from the options at construction. AWS errors are logged and rethrown as
 * StorageException.
 */
using Amazon.S3;
using Amazon.S3.Model;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Aws.Configuration;
using Microsoft.Extensions.Logging;

namespace DormeVia.Storage.Aws;

public sealed partial class S3PreSignedUrlGenerator : IPreSignedUrlGenerator
{
    private readonly ILogger<S3PreSignedUrlGenerator> logger;
    private readonly IAmazonS3 amazonS3Client;
    private readonly string _bucketName;
    private readonly string _baseStoragePath;
    /// <summary>
    /// Derived from UrlExpirationInMinutes, so a setting of 15 gives 15 minutes; a zero or negative
    /// setting makes every call without an explicit expiration fail the positive-expiration check.
    /// </summary>
    private readonly TimeSpan _defaultExpiration;

    public S3PreSignedUrlGenerator(ILogger<S3PreSignedUrlGenerator> logger,
        IAmazonS3 amazonS3Client,
        S3PreSignedUrlGeneratorOptions options)
    {
        this.logger = logger;
        this.amazonS3Client = amazonS3Client;
        _bucketName = options.BucketName;
        _baseStoragePath = options.BaseStoragePath;
        _defaultExpiration = TimeSpan.FromMinutes(options.UrlExpirationInMinutes);
    }

    /// <inheritdoc/>
    public Task<Uri> GenerateDownloadUrlAsync(string relativePath, TimeSpan? expiration = null)
        => GeneratePreSignedUrlAsync(relativePath, HttpVerb.GET, expiration ?? _defaultExpiration);

    /// <inheritdoc/>
    public Task<Uri> GenerateUploadUrlAsync(string relativePath, TimeSpan? expiration = null)
        => GeneratePreSignedUrlAsync(relativePath, HttpVerb.PUT, expiration ?? _defaultExpiration);

    private async Task<Uri> GeneratePreSignedUrlAsync(string objectRelativePath, HttpVerb httpVerb, TimeSpan expiration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(objectRelativePath);
        // Validation runs before the path is combined or anything is logged, so bad input never
        // reaches S3.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(expiration, TimeSpan.Zero, "Expiration must be positive.");
        // The key lies under the base path, as the storage client stores it.
        objectRelativePath = StoragePath.Combine(_baseStoragePath, objectRelativePath);

        // Any verb other than GET is labelled "upload" in the log.
        LogGeneratePreSignedUrl(logger, httpVerb == HttpVerb.GET ? "download" : "upload", objectRelativePath, _bucketName);
        try
        {
            var getPreSignedUrlRequest = new GetPreSignedUrlRequest()
            {
                BucketName = _bucketName,
                Key = objectRelativePath,
                Verb = httpVerb,
                Expires = DateTime.UtcNow.Add(expiration)
            };

            var presignedUrl = await amazonS3Client.GetPreSignedURLAsync(getPreSignedUrlRequest);

            // Only an absolute URI is accepted; anything else falls through to the
            // StorageException below, which the catch does not intercept because it handles only
            // AmazonS3Exception.
            if (Uri.TryCreate(presignedUrl, UriKind.Absolute, out var rootUri))
            {
                return rootUri;
            }

            throw new StorageException("AWS S3 returned an invalid pre-signed URL.");
        }
        catch (AmazonS3Exception ex)
        {
            // Logs the combined key rather than the caller's relative path, so the entry names the
            // actual S3 object.
            LogErrorOnLogGeneratePreSignedUrl(logger, httpVerb == HttpVerb.GET ? "download" : "upload", objectRelativePath, _bucketName, ex);
            throw new StorageException("Failed to get PreSigned url for AWS S3.", ex);
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Generating S3 pre-signed {operation} URL for {objectRelativePath} (bucket: {bucketName}).")]
    public static partial void LogGeneratePreSignedUrl(ILogger logger, string operation, string objectRelativePath, string bucketName);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error, Message = "Failed to generate S3 pre-signed {operation} URL for {objectRelativePath} (bucket: {bucketName}).")]
    public static partial void LogErrorOnLogGeneratePreSignedUrl(ILogger logger, string operation, string objectRelativePath, string bucketName, Exception exception);
}

/*
 * Builds time-limited signed CloudFront links for an object path. The path is joined to the base
 * storage path and appended to the distribution address, then signed with the key pair's private
 * key, which is read from its PEM file on every call. Download and upload differ only in the label
 * passed to the logs. Failures reading or using the key are logged and rethrown as
 * StorageException.
 */
using System.Security.Cryptography;
using System.Text;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Aws.CloudFront.Configuration;
using Microsoft.Extensions.Logging;

namespace DormeVia.Storage.Aws.CloudFront;

/// <summary>
/// Signs CloudFront links with a canned policy (RSA-SHA1 over the policy, URL-safe base64, then the
/// Expires, Signature and Key-Pair-Id query parameters). The same link form serves GET and PUT.
/// </summary>
public sealed partial class CloudFrontPreSignedUrlGenerator : IPreSignedUrlGenerator
{
    private readonly ILogger<CloudFrontPreSignedUrlGenerator> _logger;
    private readonly CloudFrontPreSignedUrlGeneratorOptions _options;
    private readonly TimeSpan _defaultExpiration;

    public CloudFrontPreSignedUrlGenerator(ILogger<CloudFrontPreSignedUrlGenerator> logger,
        CloudFrontPreSignedUrlGeneratorOptions options)
    {
        _logger = logger;
        _options = options;
        // With the options default of 30 this is 30 minutes; a setting of zero or less makes every
        // call without an explicit expiration throw in GenerateSignedUrl.
        _defaultExpiration = TimeSpan.FromMinutes(options.UrlExpirationInMinutes);
    }

    public Task<Uri> GenerateDownloadUrlAsync(string relativePath, TimeSpan? expiration = null)
        => Task.FromResult(GenerateSignedUrl(relativePath, "download", expiration ?? _defaultExpiration));

    public Task<Uri> GenerateUploadUrlAsync(string relativePath, TimeSpan? expiration = null)
        => Task.FromResult(GenerateSignedUrl(relativePath, "upload", expiration ?? _defaultExpiration));

    private Uri GenerateSignedUrl(string relativePath, string operation, TimeSpan expiration)
    {
        // Both checks sit outside the try, so their exceptions reach the caller unwrapped and
        // unlogged.
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(expiration, TimeSpan.Zero, "Expiration must be positive.");

        // Empty parts are dropped and each part is trimmed of slashes at both ends: base "media/"
        // and path "/a/b.png" give "media/a/b.png", and an empty base gives "a/b.png".
        var key = string.Join('/', new[] { _options.BaseStoragePath, relativePath }
            .Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Trim('/')));
        // The policy names the link as it is requested, so the key is escaped the way the Uri sends it.
        var resource = new Uri($"{_options.DistributionUrl.TrimEnd('/')}/{key}").AbsoluteUri;
        LogGenerateSignedUrl(_logger, operation, resource);

        try
        {
            // Unix seconds at which the link stops working: the current time plus 1800 for a
            // 30-minute expiration.
            var expires = DateTimeOffset.UtcNow.Add(expiration).ToUnixTimeSeconds();
            var policy = $"{{\"Statement\":[{{\"Resource\":\"{resource}\",\"Condition\":{{\"DateLessThan\":{{\"AWS:EpochTime\":{expires}}}}}}}]}}";
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(_options.PrivateKeyPath));
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(policy), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            var urlSafeSignature = Convert.ToBase64String(signature).Replace('+', '-').Replace('=', '_').Replace('/', '~');

            return new Uri($"{resource}?Expires={expires}&Signature={urlSafeSignature}&Key-Pair-Id={_options.KeyPairId}");
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or ArgumentException)
        {
            // Only I/O, cryptographic and argument errors are logged and wrapped here; any other
            // exception passes through as it is.
            LogErrorOnGenerateSignedUrl(_logger, ex, operation, resource);
            throw new StorageException("Failed to sign the CloudFront url.", ex);
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Generating CloudFront signed {operation} URL for {resource}.")]
    public static partial void LogGenerateSignedUrl(ILogger logger, string operation, string resource);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error, Message = "Failed to generate CloudFront signed {operation} URL for {resource}.")]
    public static partial void LogErrorOnGenerateSignedUrl(ILogger logger, Exception exception, string operation, string resource);
}

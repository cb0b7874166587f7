/*
 * Exercises the storage registrations end to end. Each test builds a service provider from
 * in-memory configuration, resolves a storage client or URL generator (plain or keyed), and checks
 * it against the S3-compatible endpoint named by S3_ENDPOINT. The shared Settings builder gives
 * the S3 and Minio client paths the same primary bucket, an archive secondary bucket and a base
 * path per client, so the two theory rows write under separate prefixes. Tests that change process
 * environment variables put them back in a finally block.
 */
using System.Security.Cryptography;
using System.Text;
using Amazon.S3;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Abstractions.Null;
using DormeVia.Storage.Registration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>
/// Runs against the S3 stand-in that scripts/with-stand-ins.sh starts (S3_ENDPOINT, SSL_CERT_FILE).
/// </summary>
public class StorageTests
{
    /// <summary>
    /// Throws on first use if the variable is unset, so tests that build Settings fail at once
    /// rather than reaching some default endpoint.
    /// </summary>
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("S3_ENDPOINT")
                                              ?? throw new InvalidOperationException("S3_ENDPOINT is not set");

    /// <summary>
    /// The base path is tests-{client}: with client "S3", key k is stored as tests-S3/k, which the
    /// listing assertions expect. The AWS and Minio sections name the same endpoint and keys, so
    /// either client can be selected through Storage:Client. Extra pairs are appended after the
    /// defaults.
    /// </summary>
    private static IConfiguration Settings(string client, params (string, string)[] extra) =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:Client"] = client,
            ["Storage:BucketName"] = "primary",
            ["Storage:BaseStoragePath"] = $"tests-{client}",
            ["Storage:SecondaryBuckets:archive:BucketName"] = "archive",
            ["AWS:ServiceURL"] = Endpoint,
            ["AWS:ForcePathStyle"] = "true",
            ["AWS:AuthenticationRegion"] = "us-east-1",
            ["AWS:Credentials:AccessKey"] = "S3RVER",
            ["AWS:Credentials:SecretKey"] = "S3RVER",
            ["Minio:Endpoint"] = Endpoint,
            ["Minio:AccessKey"] = "S3RVER",
            ["Minio:SecretKey"] = "S3RVER",
            ["Minio:Region"] = "us-east-1",
        }.Concat(extra.Select(e => KeyValuePair.Create(e.Item1, (string?)e.Item2)))).Build();

    private static ServiceProvider AddStorage(string client) =>
        new ServiceCollection().AddStorage(Settings(client)).BuildServiceProvider();

    [Theory]
    [InlineData("S3")]
    [InlineData("Minio")]
    public async Task ClientStoresListsCopiesAndDeletesUnderTheBasePath(string client)
    {
        using var services = AddStorage(client);
        var storage = services.GetRequiredService<IStorageClient>();
        // A fresh GUID folder per run keeps listings under this prefix free of objects left by
        // earlier runs.
        var key = $"{Guid.NewGuid():N}/a.txt";

        // Runs before any upload, since nothing else in this test creates the primary bucket.
        await storage.EnsureBucketExistsAsync();
        await storage.UploadStringAsync("hello", key);
        await storage.UploadBytesAsync("bytes"u8.ToArray(), key + ".b");
        Assert.True(await storage.ExistsAsync(key));
        // The prefix is given without the base path, but the listing returns full keys that
        // include it. key.b also starts with key, so both objects match. Order() makes the
        // comparison independent of listing order.
        Assert.Equal(new[] { $"tests-{client}/{key}", $"tests-{client}/{key}.b" },
            (await storage.ListObjectsWithPrefixAsync(key)).Order());
        // The streaming listing must find the same two objects.
        Assert.Equal(2, await storage.ListObjectsWithPrefixStreamAsync(key).CountAsync());

        await storage.CopyObjectAsync(key, key + ".copy");
        using (var copy = new StreamReader(await storage.GetObjectAsync(key + ".copy")))
        {
            Assert.Equal("hello", await copy.ReadToEndAsync());
        }

        // With overwrite: false, both copy and upload refuse a target that exists; key and key.b
        // both exist at this point.
        await Assert.ThrowsAsync<DuplicatedObjectException>(() => storage.CopyObjectAsync(key, key + ".b", overwrite: false));
        await Assert.ThrowsAsync<DuplicatedObjectException>(() => storage.UploadStringAsync("x", key, overwrite: false));

        // GetTempFileName creates an empty file; the download overload then writes the object into
        // that path.
        var local = Path.GetTempFileName();
        await storage.GetObjectAsync(key + ".b", local);
        Assert.Equal("bytes", await File.ReadAllTextAsync(local));

        // After the delete, Exists reports false and reading throws ObjectNotFoundException rather
        // than returning an empty stream.
        await storage.DeleteObjectAsync(key);
        Assert.False(await storage.ExistsAsync(key));
        await Assert.ThrowsAsync<ObjectNotFoundException>(() => storage.GetObjectAsync(key));
    }

    [Theory]
    [InlineData("S3")]
    [InlineData("Minio")]
    public async Task PreSignedLinksUploadAndDownloadThroughTheSecondaryBucket(string client)
    {
        // The extra setting gives the archive secondary bucket its own base path, "links", which
        // the listing below expects.
        using var services = new ServiceCollection()
            .AddStorage(Settings(client, ("Storage:SecondaryBuckets:archive:BaseStoragePath", "links"))).BuildServiceProvider();
        // The keyed registrations use the secondary bucket's configured name as the service key.
        var generator = services.GetRequiredKeyedService<IPreSignedUrlGenerator>("archive");
        var storage = services.GetRequiredKeyedService<IStorageClient>("archive");
        var key = $"{Guid.NewGuid():N}.txt";
        // A plain HttpClient with no credentials shows that the signed URL alone authorizes the
        // request.
        using var http = new HttpClient();

        // A path that starts with "/" stays under the base path, where the client finds it.
        var put = await http.PutAsync(await generator.GenerateUploadUrlAsync("/" + key), new StringContent("linked"));
        put.EnsureSuccessStatusCode();

        // The download link is built from the key without the leading slash, and it still reaches
        // the object uploaded above.
        Assert.Equal("linked", await http.GetStringAsync(await generator.GenerateDownloadUrlAsync(key)));
        Assert.Equal(new[] { $"links/{key}" }, await storage.ListObjectsWithPrefixAsync(key));
        // A zero lifetime is rejected with ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => generator.GenerateDownloadUrlAsync(key, TimeSpan.Zero));
    }

    [Fact]
    public void StorageInfrastructureRegistersOnlyTheSdkClient()
    {
        // Only the SDK client is registered, so GetService returns null for the higher-level
        // storage client and URL generator.
        using var services = new ServiceCollection().AddStorageInfrastructure(Settings("S3")).BuildServiceProvider();

        Assert.NotNull(services.GetService<IAmazonS3>());
        Assert.Null(services.GetService<IStorageClient>());
        Assert.Null(services.GetService<IPreSignedUrlGenerator>());
    }

    [Fact]
    public void S3RegistrationTakesTheGivenRegionWithoutCredentials()
    {
        // The SDK's default chain finds these keys first, so it asks no metadata service.
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "S3RVER");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "S3RVER");
        try
        {
            // The configuration names us-east-1, yet the explicit region argument wins, as the
            // RegionEndpoint assertion shows.
            var settings = new ConfigurationBuilder().AddInMemoryCollection([KeyValuePair.Create("AWS:Region", (string?)"us-east-1")]).Build();
            using var services = new ServiceCollection().AddS3(settings, region: Amazon.RegionEndpoint.EUWest1).BuildServiceProvider();

            Assert.Equal(Amazon.RegionEndpoint.EUWest1, services.GetRequiredService<IAmazonS3>().Config.RegionEndpoint);
        }
        finally
        {
            // Cleared in finally so later tests in the same process do not inherit these keys.
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", null);
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", null);
        }
    }

    [Fact]
    public async Task NullStorageKeepsNothing()
    {
        // Null storage needs no configuration; it accepts uploads and drops them, so Exists stays
        // false.
        using var services = new ServiceCollection().AddNullStorage().BuildServiceProvider();
        var storage = services.GetRequiredService<IStorageClient>();

        Assert.IsType<NullStorageClient>(storage);
        await storage.UploadStringAsync("x", "a.txt");
        Assert.False(await storage.ExistsAsync("a.txt"));
    }

    [Fact]
    public async Task CloudFrontLinkCarriesACannedPolicySignatureOfItsKey()
    {
        // Path to a PEM private key taken from the environment; the test reads the same file below
        // to verify the signature.
        var keyPath = Environment.GetEnvironmentVariable("CLOUDFRONT_KEY")!;
        var settings = Settings("S3", ("CloudFront:DistributionUrl", "https://cdn.test"),
            ("CloudFront:BaseStoragePath", "media"), ("CloudFront:KeyPairId", "K1"),
            ("CloudFront:PrivateKeyPath", keyPath));
        using var services = new ServiceCollection().AddLogging().AddCloudFront(settings).BuildServiceProvider();
        var generator = services.GetRequiredKeyedService<IPreSignedUrlGenerator>("CloudFront");

        // The space in the key must appear percent-encoded as %20 in the signed resource URL.
        var link = await generator.GenerateUploadUrlAsync("a b.txt", TimeSpan.FromMinutes(5));

        // Splits only on the first '=' so that any later '=' stays part of the value.
        var query = link.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        Assert.Equal("K1", query["Key-Pair-Id"]);
        // Rebuilds the canned policy the signer must have signed. The resource is distribution URL
        // + base path + encoded key, and the expiry comes from the Expires query value. The
        // signature verifies only if the JSON matches byte for byte, with no whitespace.
        var policy = $"{{\"Statement\":[{{\"Resource\":\"https://cdn.test/media/a%20b.txt\",\"Condition\":{{\"DateLessThan\":{{\"AWS:EpochTime\":{query["Expires"]}}}}}}}]}}";
        // Reverses CloudFront's URL-safe base64 alphabet: '-' back to '+', '_' to '=' and '~' to
        // '/'.
        var signature = Convert.FromBase64String(query["Signature"].Replace('-', '+').Replace('_', '=').Replace('~', '/'));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(await File.ReadAllTextAsync(keyPath));
        // CloudFront canned-policy signatures use RSA with SHA-1 and PKCS#1 v1.5 padding.
        Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(policy), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
    }
}

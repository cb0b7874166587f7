/*
 * Integration tests of the cache as AddCache registers it, with in-memory settings that point it
 * at the Redis and S3 endpoints named by environment variables. Each test instance gets a new
 * service name, and Redis keys take the form "service:key", so tests don't see each other's
 * entries. Assertions go through the provider and IDistributedCache, and also read Redis directly
 * to check time to live and stored text. The settings cap writes at 60000 ms and set a 100-byte
 * payload threshold, which several tests rely on.
 */
using System.Text;
using DormeVia.Storage.Abstractions;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Cache.Redis;
using Peldera.Distributed.Cache.Redis.Db;
using StackExchange.Redis;

namespace Tests;

/// <summary>
/// The cache as examples/Cache registers it, against the Redis and S3 stand-ins that
/// scripts/with-stand-ins.sh starts (REDIS_ENDPOINT, S3_ENDPOINT); each test uses a service name of its own.
/// </summary>
public sealed class CacheTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own 32-hex-digit name.
    /// </summary>
    private readonly string _service = Guid.NewGuid().ToString("N");
    private readonly ServiceProvider _services;
    private readonly IDistributedCacheProvider _cache;
    private readonly IDatabase _redis;

    public CacheTests()
    {
        _services = Build(Environment.GetEnvironmentVariable("REDIS_ENDPOINT")!, _service);
        _cache = _services.GetRequiredService<IDistributedCacheProvider>();
        // The raw database from the same registered database provider, used to read TTLs and
        // stored text that the cache API doesn't expose.
        _redis = _services.GetRequiredService<IRedisCacheDatabaseProvider>().GetDatabase();
    }

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// When storageEndpoint is given it replaces S3_ENDPOINT, which lets a test point storage at an
    /// unreachable address while keeping the same Redis; every other setting matches the
    /// constructor's.
    /// </summary>
    private static ServiceProvider Build(string connectionString, string service, string? storageEndpoint = null) =>
        new ServiceCollection().AddCache(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Redis:ConnectionString"] = connectionString,
            ["Redis:ServiceName"] = service,
            ["Redis:MaximumAllowedExpirationTimeInMs"] = "60000",
            ["Redis:RedisCommandNumberOfRetries"] = "1",
            ["Redis:StoragePayloadThresholdInBytes"] = "100",
            ["Storage:Client"] = "Minio",
            ["Storage:BucketName"] = "primary",
            ["Storage:BaseStoragePath"] = "cache-tests",
            ["Minio:Endpoint"] = storageEndpoint ?? Environment.GetEnvironmentVariable("S3_ENDPOINT"),
            ["Minio:AccessKey"] = "S3RVER",
            ["Minio:SecretKey"] = "S3RVER",
        }).Build()).BuildServiceProvider();

    /// <summary>
    /// Returns null when the key is missing or has no expiry, so the callers' ! assumes the key
    /// exists and has a TTL.
    /// </summary>
    private Task<TimeSpan?> Ttl(string key) => _redis.KeyTimeToLiveAsync($"{_service}:{key}");

    private sealed record Sample(string Name, int Count);

    [Fact]
    public async Task ValuesRoundTripWithTheirTimeToLive()
    {
        await _cache.PutValue("text", "hello", TimeSpan.FromSeconds(30));
        await _cache.PutValue("record", new Sample("widget", 3), TimeSpan.FromHours(5));

        // Reading with a 50-second refresh raises the 30-second TTL, so a TTL of at least 31
        // seconds shows the refresh happened.
        Assert.Equal("hello", await _cache.GetValue<string>("text", TimeSpan.FromSeconds(50)));
        Assert.Equal(new Sample("widget", 3), await _cache.GetValue<Sample>("record"));
        Assert.InRange((await Ttl("text"))!.Value.TotalSeconds, 31, 50);
        // Capped at the configured maximum of one minute.
        Assert.InRange((await Ttl("record"))!.Value.TotalSeconds, 1, 60);
        Assert.Null(await _cache.GetValue<string>("missing"));

        // SetNx writes only when the key is absent: the second call returns false and "first"
        // stays.
        Assert.True(await _cache.SetNxValue("once", "first", TimeSpan.FromSeconds(30)));
        Assert.False(await _cache.SetNxValue("once", "second", TimeSpan.FromSeconds(30)));
        Assert.Equal("first", await _cache.GetValue<string>("once"));

        Assert.True(await _cache.RemoveKey("text"));
        Assert.Null(await _cache.GetValue<string>("text"));
    }

    [Theory]
    [InlineData("REDIS_ENDPOINT")]
    // A cluster node, where the matching keys lie in several hash slots.
    [InlineData("REDIS_CLUSTER_ENDPOINT")]
    public async Task RemoveByPrefixRemovesOnlyThisServicesMatchingKeys(string endpoint)
    {
        using var services = Build(Environment.GetEnvironmentVariable(endpoint)!, _service);
        using var other = Build(Environment.GetEnvironmentVariable(endpoint)!, _service + "-other");
        var cache = services.GetRequiredService<IDistributedCacheProvider>();
        var otherCache = other.GetRequiredService<IDistributedCacheProvider>();
        // Four keys under this service, plus one with the same name under another service, whose
        // prefix differs.
        await cache.PutValue("user:1", 1, TimeSpan.FromSeconds(30));
        await cache.PutValue("user:2", 2, TimeSpan.FromSeconds(30));
        await cache.PutValue("user:3", 3, TimeSpan.FromSeconds(30));
        await cache.PutValue("order:1", 4, TimeSpan.FromSeconds(30));
        await otherCache.PutValue("user:1", 5, TimeSpan.FromSeconds(30));

        // Three keys are removed, user:1 to user:3; order:1 and the other service's user:1
        // survive.
        Assert.Equal(3, await cache.RemoveByPrefix("user:"));

        Assert.Equal(4, await cache.GetValue<int>("order:1"));
        Assert.Equal(5, await otherCache.GetValue<int>("user:1"));
    }

    [Fact]
    public async Task LargeValueIsKeptInStorageAndReadBack()
    {
        // 500 characters is past the 100-byte threshold, while "tiny" stays below it.
        var large = new string('x', 500);
        await _cache.PutValue("large", large, TimeSpan.FromSeconds(30));
        await _cache.PutValue("small", "tiny", TimeSpan.FromSeconds(30));

        Assert.Equal(large, await _cache.GetValue<string>("large"));
        Assert.Equal("tiny", await _cache.GetValue<string>("small"));
        var stored = await _services.GetRequiredService<IStorageClient>().ListObjectsWithPrefixAsync(_service);
        // Only the large value reaches storage.
        Assert.Single(stored);
        // In Redis the large entry is a JSON envelope that marks the value as held in storage.
        Assert.Contains("\"IsInStorage\":true", (string?)await _redis.StringGetAsync($"{_service}:large"));

        // Storage that cannot be reached reads as a miss and keeps the entry; an entry that cannot
        // be read is deleted.
        using var unreachable = Build(Environment.GetEnvironmentVariable("REDIS_ENDPOINT")!, _service, "https://127.0.0.1:1");
        Assert.Null(await unreachable.GetRequiredService<IDistributedCacheProvider>().GetValue<string>("large"));
        // The entry still reads through the working storage, so the failed read above didn't
        // delete it.
        Assert.Equal(large, await _cache.GetValue<string>("large"));
        await _redis.StringSetAsync($"{_service}:broken", "not json");
        Assert.Null(await _cache.GetValue<string>("broken"));
        Assert.False(await _redis.KeyExistsAsync($"{_service}:broken"));
    }

    [Fact]
    public async Task GroupFieldsAreStoredAndRemoved()
    {
        await _cache.PutGroupValue("group", "a", "first", TimeSpan.FromSeconds(30));
        await _cache.PutGroupValue("group", "b", "second", TimeSpan.FromSeconds(30));

        Assert.Equal("first", await _cache.GetGroupValue<string>("group", "a"));
        Assert.True(await _cache.RemoveGroupField("group", "a"));
        Assert.Null(await _cache.GetGroupValue<string>("group", "a"));
        Assert.Equal("second", await _cache.GetGroupValue<string>("group", "b"));
        Assert.True(await _cache.RemoveGroup("group"));
        // The second removal finds no group and returns false.
        Assert.False(await _cache.RemoveGroup("group"));
    }

    [Fact]
    public async Task DistributedCacheMapsEntryOptionsToTimeToLive()
    {
        var cache = _services.GetRequiredService<IDistributedCache>();
        var value = Encoding.UTF8.GetBytes("v");

        await cache.SetAsync("absolute", value, new DistributedCacheEntryOptions { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(40) });
        await cache.SetAsync("relative", value, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(20) });
        await cache.SetAsync("sliding", value, new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromSeconds(10) });

        Assert.Equal(value, await cache.GetAsync("absolute"));
        // An absolute expiration 40 seconds from now leaves 30 to 40 seconds by the time it is
        // read; a relative 20 seconds leaves 15 to 20.
        Assert.InRange((await Ttl("absolute"))!.Value.TotalSeconds, 30, 40);
        Assert.InRange((await Ttl("relative"))!.Value.TotalSeconds, 15, 20);
        await cache.RefreshAsync("sliding");
        // Refresh re-applies the default of 20 minutes; only writes are capped at the maximum.
        Assert.InRange((await Ttl("sliding"))!.Value.TotalSeconds, 1190, 1200);
        await cache.RemoveAsync("absolute");
        Assert.Null(await cache.GetAsync("absolute"));
        // An absolute expiration already in the past is rejected with ArgumentException rather
        // than stored.
        await Assert.ThrowsAsync<ArgumentException>(() => cache.SetAsync("past", value,
            new DistributedCacheEntryOptions { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(-1) }));
    }

    [Fact]
    public async Task ExtensionsRunTheCreatorOnceAndSetTheirTimeToLive()
    {
        var runs = 0;
        Assert.Equal("made", await _cache.PutOrGetValue("made", () => { runs++; return "made"; }, TimeSpan.FromSeconds(30)));
        Assert.Equal("made", await _cache.PutOrGetValue("made", () => { runs++; return "other"; }, TimeSpan.FromSeconds(30)));
        // The second call finds "made" and returns it without running its creator, so the counter
        // stays at 1.
        Assert.Equal(1, runs);

        await _cache.PutSeconds("seconds", 1, 42);
        await _cache.PutMilliseconds("milliseconds", 1, 4200);
        // PutSeconds takes whole seconds and PutMilliseconds takes milliseconds, so 42 and 4200
        // give TTLs of at most 42 s and 4.2 s.
        Assert.InRange((await Ttl("seconds"))!.Value.TotalSeconds, 40, 42);
        Assert.InRange((await Ttl("milliseconds"))!.Value.TotalMilliseconds, 3000, 4200);
    }

    [Fact]
    public async Task UnreachableRedisReadsAsAMiss()
    {
        // Port 1 with a 300 ms connect timeout fails fast, and the read still returns null rather
        // than throwing.
        using var services = Build("127.0.0.1:1,connectTimeout=300", _service);

        Assert.Null(await services.GetRequiredService<IDistributedCacheProvider>().GetValue<string>("any"));
    }
}

namespace Peldera.Distributed.Cache.Redis.Configuration;

public interface IRedisCacheConfiguration
{
    string ConnectionString { get; }

    /// <summary>
    /// Prefix of every key this service stores, so services sharing one Redis stay apart.
    /// </summary>
    string ServiceName { get; }

    long MaximumAllowedExpirationTimeInMs { get; }

    /// <summary>
    /// The smallest wait between retries of a Redis command, in seconds.
    /// </summary>
    double RedisCommandMinRetryInterval { get; }

    int RedisCommandNumberOfRetries { get; }

    /// <summary>
    /// A serialized value larger than this is kept in storage and Redis holds a reference to it.
    /// </summary>
    long StoragePayloadThresholdInBytes { get; }
}

/// <summary>
/// The settings as bound from configuration.
/// </summary>
public sealed class RedisCacheConfiguration : IRedisCacheConfiguration
{
    public required string ConnectionString { get; init; }
    public required string ServiceName { get; init; }
    public long MaximumAllowedExpirationTimeInMs { get; init; } = (long)TimeSpan.FromDays(1).TotalMilliseconds;
    public double RedisCommandMinRetryInterval { get; init; } = 0.1;
    public int RedisCommandNumberOfRetries { get; init; } = 3;
    public long StoragePayloadThresholdInBytes { get; init; } = 100 * 1024;
}

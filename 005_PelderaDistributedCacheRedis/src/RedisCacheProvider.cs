/*
 * Stores and reads cache entries in Redis, with every key prefixed by the configured service name.
 * On a write, the value is serialized and handed to the deferred payload provider. What goes into
 * Redis is a serialized RedisCacheObject wrapper carrying the returned payload, an in-storage flag
 * and the original byte size; reads reverse that path. Single entries use Redis strings, group
 * entries use fields of one hash, and prefix removal scans each primary server. Each Redis command
 * runs under one retry policy built at construction. Reads log and return default on failure,
 * while writes and removals other than RemoveKey log and rethrow.
 */
using DormeVia.Storage.Abstractions;
using Peldera.Distributed.Cache.Redis.Configuration;
using Peldera.Distributed.Cache.Redis.Db;
using Peldera.Distributed.Redis.Common;
using Peldera.Distributed.Redis.Storage;
using Peldera.Distributed.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Retry;
using StackExchange.Redis;
using System.Text.Json;
using CommandFlags = StackExchange.Redis.CommandFlags;

namespace Peldera.Distributed.Cache.Redis;

public class RedisCacheProvider : IDistributedCacheProvider
{
    private readonly IRedisCacheConfiguration _configuration;
    private readonly IDeferredPayloadProvider _deferredPayloadProvider;
    private readonly IExtendedLogger _logger;
    private readonly AsyncRetryPolicy _retryPolicy;
    private readonly IRedisCacheDatabaseProvider _redisDatabaseProvider;
    private readonly IDistributedSerializer _distributedSerializer;

    public RedisCacheProvider(
        IRedisCacheConfiguration configuration,
        IDeferredPayloadProvider deferredPayloadProvider,
        IExtendedLogger logger,
        IRedisCacheDatabaseProvider databaseProvider,
        [FromKeyedServices("Cache")] IDistributedSerializer distributedSerializer)
    {
        _configuration = configuration;
        _deferredPayloadProvider = deferredPayloadProvider;
        _logger = logger;
        _redisDatabaseProvider = databaseProvider;
        // The policy reads configuration, so _configuration must already be assigned when
        // CreateRetryPolicy runs here.
        _retryPolicy = CreateRetryPolicy();
        _distributedSerializer = distributedSerializer;
    }

    public async Task<T?> GetValue<T>(string key, TimeSpan? keyExpirationTime = null)
    {
        var serviceName = _configuration.ServiceName;
        // Declared outside the try so the generic catch can still issue the cleanup delete. It
        // stays null if GetDatabase itself throws, and the delete is then skipped.
        IDatabase? redisDb = null;

        try
        {
            redisDb = _redisDatabaseProvider.GetDatabase();

            var formattedKey = FormatCacheKey(key, serviceName);

            // Only the Redis round trip is retried. Deserialization and payload retrieval below
            // run once, so their errors go straight to the catch blocks.
            var serializedResult = await _retryPolicy.ExecuteAsync(async () =>
            {
                return await GetValueInternal(redisDb, formattedKey, keyExpirationTime);
            });

            if (!serializedResult.HasValue)
            {
                return default;
            }

            // The stored value is the wrapper, not the caller's value. The payload provider turns
            // it back into the serialized text of T, and a null or empty result is reported as a
            // miss.
            var response = _distributedSerializer.Deserialize<RedisCacheObject>(serializedResult!);
            if (response == null)
            {
                return default;
            }

            var result = await _deferredPayloadProvider.GetPayload(response);
            return !string.IsNullOrEmpty(result)
                ? _distributedSerializer.Deserialize<T>(result!)
                : default;
        }
        catch (RedisConnectionException redisException)
        {
            // Reached only after the retry policy has used all its attempts, since that policy
            // handles every exception type. The read then degrades to a miss instead of failing
            // the caller.
            _logger.Error("Failed to connect to redis!", redisException, new
            {
                ConnectionFailureType = redisException.FailureType,
            });
            return default;
        }
        catch (Exception e)
        {
            _logger.Error($"Error occurred while retrieving data from a specific key", e, new
            {
                Key = key,
            });

            // An entry that fails to deserialize, or whose payload is gone from storage, is
            // deleted so the next write replaces it; a timeout or a storage or network failure
            // keeps the entry. The delete is fire-and-forget, so it cannot throw out of this read.
            if (e is JsonException or ObjectNotFoundException)
            {
                redisDb?.KeyDelete(FormatCacheKey(key, serviceName), CommandFlags.FireAndForget);
            }

            return default;
        }
    }

    public async Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime)
    {
        return await SetAsync(key, value, keyExpirationTime);
    }

    public async Task<bool> RemoveKey(string key)
    {
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();

            var formattedKey = FormatCacheKey(key, _configuration.ServiceName);
            // KeyDeleteAsync is true only when the key existed. Unlike the other removals, this
            // one logs a warning and returns false on any failure instead of rethrowing.
            return await _retryPolicy.ExecuteAsync(async () => await redisDb.KeyDeleteAsync(formattedKey));
        }
        catch (Exception ex)
        {
            _logger.Warning($"Error removing a specific key", ex);
            return false;
        }
    }

    public async Task<bool> SetNxValue<T>(string key, T value, TimeSpan keyExpirationTime)
    {
        // When.NotExists makes Redis skip the write if the key is already present. In that case
        // the result is false, and the existing value and TTL are untouched.
        return await SetAsync(key, value, keyExpirationTime, when: When.NotExists);
    }

    public async Task<long> RemoveByPrefix(string keyPrefix)
    {
        // Example: service "orders" and prefix "user:" give the pattern "orders:user:*". Glob
        // characters inside the prefix act as pattern syntax.
        var formattedPattern = FormatCacheKey(keyPrefix, _configuration.ServiceName) + "*";
        var totalRemoved = 0L;

        try
        {
            // Passing false includes endpoints discovered at runtime, not only configured ones.
            // Replicas are skipped below, so each key is scanned on the primary that holds it.
            var endpoints = _redisDatabaseProvider.ConnectionMultiplexer.GetEndPoints(false);
            var redisDb = _redisDatabaseProvider.GetDatabase();

            foreach (var endpoint in endpoints)
            {
                var server = _redisDatabaseProvider.ConnectionMultiplexer.GetServer(endpoint);
                if (server.IsReplica)
                {
                    continue;
                }

                // Deterministic batching: fixed batch size, known memory usage
                const int batchSize = 500;
                var batch = new List<RedisKey>(batchSize);

                // On servers that support SCAN, KeysAsync pages through the keyspace using
                // pageSize as the count hint instead of blocking the server. Keys added or removed
                // during the scan may or may not be seen.
                await foreach (var key in server.KeysAsync(pattern: formattedPattern, pageSize: batchSize))
                {
                    batch.Add(key);
                    if (batch.Count >= batchSize)
                    {
                        totalRemoved += await DeleteKeysAsync(redisDb, batch.ToArray());
                        batch.Clear();
                    }
                }

                // Process remaining keys
                if (batch.Count > 0)
                {
                    totalRemoved += await DeleteKeysAsync(redisDb, batch.ToArray());
                }
            }

            // This is the sum of what UNLINK reported across all primaries. If a later batch
            // throws, the method rethrows below, and batches already unlinked stay removed.
            return totalRemoved;
        }
        catch (RedisConnectionException redisException)
        {
            _logger.Error("Failed to connect to redis!", redisException, new
            {
                ConnectionFailureType = redisException.FailureType,
            });
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error("Error removing keys by prefix", ex, new
            {
                KeyPrefix = keyPrefix,
            });
            throw;
        }
    }

    public async Task<bool> PutGroupValue<T>(string groupKey, string field, T value, TimeSpan keyExpirationTime)
    {
        var serviceName = _configuration.ServiceName;
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();

            var formattedHashKey = FormatCacheKey(groupKey, serviceName);
            var serializedValue = _distributedSerializer.Serialize(value);
            var payloadSizeInBytes = serializedValue.SizeInBytes();
            // Caps the TTL at the configured maximum. Example: with a maximum of 3,600,000 ms, a
            // request of two hours stores the group for one hour; shorter requests pass through
            // unchanged.
            keyExpirationTime = keyExpirationTime > TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                ? TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                : keyExpirationTime;
            var deferredPayload = await _deferredPayloadProvider.CreateDeferredPayload(serviceName, serializedValue);
            var redisValue = _distributedSerializer.Serialize(new RedisCacheObject
            {
                Payload = deferredPayload.Payload,
                IsInStorage = deferredPayload.IsInStorage,
                PayloadSize = payloadSizeInBytes,
            });

            // The TTL belongs to the whole hash, not the field, so a write to any field resets the
            // expiry of every field in the group. The expire is fire-and-forget, so in practice a
            // retry reruns the delegate only when HashSet itself fails.
            await _retryPolicy.ExecuteAsync(async () =>
            {
                await redisDb.HashSetAsync(formattedHashKey, field, redisValue);
                await redisDb.KeyExpireAsync(formattedHashKey, keyExpirationTime, CommandFlags.FireAndForget);
            });

            _logger.BuildMetric("RedisCacheStoredGroupValue")
                .WithDimension("inStorage",
                    deferredPayload.IsInStorage.ToString())
                .WithBytesValue(payloadSizeInBytes)
                .Send();

            return true;
        }
        catch (RedisConnectionException redisException)
        {
            _logger.Error("Failed to connect to redis", redisException, new
            {
                ConnectionFailureType = redisException.FailureType,
            });
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error storing group value", ex, new
            {
                GroupKey = groupKey,
                Field = field,
            });
            throw;
        }
    }

    public async Task<T?> GetGroupValue<T>(string groupKey, string field, TimeSpan? keyExpirationTime = null)
    {
        var serviceName = _configuration.ServiceName;
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();

            var formattedHashKey = FormatCacheKey(groupKey, serviceName);

            var serializedResult = await _retryPolicy.ExecuteAsync(async () =>
            {
                // PreferReplica lets this read go to a replica, which may lag behind a recent
                // write. When the field is found and an expiration is given, the TTL of the whole
                // group is renewed.
                var value = await redisDb.HashGetAsync(formattedHashKey, field, flags: CommandFlags.PreferReplica);

                if (value.HasValue && keyExpirationTime.HasValue)
                {
                    await redisDb.KeyExpireAsync(formattedHashKey, keyExpirationTime, CommandFlags.FireAndForget);
                }

                return value;
            });

            if (!serializedResult.HasValue)
            {
                return default;
            }

            var response = _distributedSerializer.Deserialize<RedisCacheObject>(serializedResult!);
            if (response == null)
            {
                return default;
            }

            var result = await _deferredPayloadProvider.GetPayload(response);
            return !string.IsNullOrEmpty(result)
                ? _distributedSerializer.Deserialize<T>(result!)
                : default;
        }
        catch (RedisConnectionException redisException)
        {
            _logger.Error("Failed to connect to redis!", redisException, new
            {
                ConnectionFailureType = redisException.FailureType,
            });
            return default;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error retrieving group value", ex, new
            {
                GroupKey = groupKey,
                Field = field,
            });
            return default;
        }
    }

    public async Task<bool> RemoveGroup(string groupKey)
    {
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();
            var formattedHashKey = FormatCacheKey(groupKey, _configuration.ServiceName);

            // UNLINK removes the whole hash and frees its memory in the background. Its reply is
            // the number of keys removed, so the result is true only when the group existed.
            return (long)await _retryPolicy.ExecuteAsync(async () =>
                await redisDb.ExecuteAsync("UNLINK", formattedHashKey)) > 0;
        }
        catch (RedisConnectionException redisException)
        {
            _logger.Error("Failed to connect to redis!", redisException, new
            {
                ConnectionFailureType = redisException.FailureType,
            });
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error removing group", ex, new
            {
                GroupKey = groupKey,
            });
            throw;
        }
    }

    public async Task<bool> RemoveGroupField(string groupKey, string field)
    {
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();
            var formattedHashKey = FormatCacheKey(groupKey, _configuration.ServiceName);

            // True only when the field existed. Removing the last field makes Redis drop the hash
            // key itself.
            return await _retryPolicy.ExecuteAsync(async () => await redisDb.HashDeleteAsync(key: formattedHashKey, hashField: field));
        }
        catch (RedisConnectionException redisException)
        {
            _logger.Error("Failed to connect to redis!", redisException, new
            {
                ConnectionFailureType = redisException.FailureType,
            });
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error removing group field", ex, new
            {
                GroupKey = groupKey,
                Field = field,
            });
            throw;
        }
    }

    private async Task<long> DeleteKeysAsync(IDatabase redisDb, RedisKey[] keys)
    {
        // A cluster refuses a multi-key command over several hash slots, so each slot's keys are
        // unlinked together.
        var removed = 0L;
        // Example: a batch of 500 keys spread over three slots becomes three UNLINK calls, each
        // retried on its own, and their counts are summed.
        foreach (var slotKeys in keys.GroupBy(k => _redisDatabaseProvider.ConnectionMultiplexer.HashSlot(k)))
        {
            removed += (long)await _retryPolicy.ExecuteAsync(async () => await redisDb.ExecuteAsync("UNLINK", slotKeys.Select(k => (object)k).ToArray()));
        }

        return removed;
    }

    /// <summary>
    /// The service-name prefix keeps the entries of different services apart in a shared Redis.
    /// RemoveByPrefix builds its scan pattern from the same prefix.
    /// </summary>
    private static string FormatCacheKey(string key, string serviceName) => $"{serviceName}:{key}";

    private async Task<RedisValue> GetValueInternal(IDatabase redisDb, string formattedKey, TimeSpan? keyExpirationTime)
    {
        var redisCacheValue = await redisDb.StringGetAsync(formattedKey, flags: CommandFlags.PreferReplica);

        // A missing key returns early without touching the TTL. Renewal happens only on a hit and
        // is fire-and-forget, so the read does not wait for it.
        if (!redisCacheValue.HasValue)
        {
            return default;
        }

        if (keyExpirationTime.HasValue)
        {
            await redisDb.KeyExpireAsync(formattedKey, keyExpirationTime, CommandFlags.FireAndForget);
        }

        return redisCacheValue;
    }

    private AsyncRetryPolicy CreateRetryPolicy()
    {
        // Yields RedisCommandNumberOfRetries delays with jittered, growing spacing around a median
        // first delay of RedisCommandMinRetryInterval seconds. Example: 3 retries means up to 4
        // attempts per command.
        var retryIntervals = Backoff.DecorrelatedJitterBackoffV2(
            TimeSpan.FromSeconds(_configuration.RedisCommandMinRetryInterval),
            retryCount: _configuration.RedisCommandNumberOfRetries
        );

        // Handle<Exception> retries every exception type, so the callers' catch blocks see only
        // the exception from the final attempt.
        return Policy.Handle<Exception>()
            .WaitAndRetryAsync(retryIntervals);
    }

    /// <summary>
    /// Shared by PutValue and SetNxValue, and keepTtl and flags go straight to StringSetAsync. A
    /// null expiration stays null through the cap below, because a lifted comparison with null is
    /// false, and the key is then stored without a TTL.
    /// </summary>
    private async Task<bool> SetAsync<T>(
        string key,
        T value,
        TimeSpan? keyExpirationTime = null,
        bool keepTtl = false,
        When when = When.Always,
        CommandFlags flags = CommandFlags.None)
    {
        var serviceName = _configuration.ServiceName;
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();

            var formattedKey = FormatCacheKey(key, serviceName);
            var serializedValue = _distributedSerializer.Serialize(value);
            var payloadSizeInBytes = serializedValue.SizeInBytes();
            keyExpirationTime = keyExpirationTime > TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                ? TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                : keyExpirationTime;
            var deferredPayload = await _deferredPayloadProvider.CreateDeferredPayload(serviceName, serializedValue);
            var redisValue = _distributedSerializer.Serialize(new RedisCacheObject
            {
                Payload = deferredPayload.Payload,
                IsInStorage = deferredPayload.IsInStorage,
                PayloadSize = payloadSizeInBytes,
            });

            // Only the StringSet call is retried, while serialization and payload creation above
            // run once. The result is false when When.NotExists finds the key already set.
            var result = await _retryPolicy.ExecuteAsync(async () => await redisDb.StringSetAsync(formattedKey, redisValue, keyExpirationTime, keepTtl, when, flags));
            // Sent after the call whatever its result. It is tagged with whether the payload went
            // to storage and carries the serialized size.
            _logger.BuildMetric("RedisCacheStoredValue")
                .WithDimension("inStorage",
                    deferredPayload.IsInStorage.ToString())
                .WithBytesValue(payloadSizeInBytes)
                .Send();
            return result;
        }
        catch (RedisConnectionException ex)
        {
            _logger.Error($"Failed to connect to redis", ex, new
            {
                ConnectionFailureType = ex.FailureType,
            });
            throw;
        }
        catch (Exception e)
        {
            _logger.Error($"Error storing data for a specific key", e, new
            {
                Key = key,
            });
            throw;
        }
    }
}

/// <summary>
/// The value actually stored in Redis. Payload and IsInStorage come from the deferred payload
/// provider. PayloadSize is the serialized length of the caller's value in bytes, measured before
/// that hand-off.
/// </summary>
internal record RedisCacheObject : IDeferredPayload
{
    public required bool IsInStorage { get; init; }

    public required string? Payload { get; init; }

    public required long PayloadSize { get; init; }
}

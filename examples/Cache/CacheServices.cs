/*
 * Registers the cache on a service collection: storage read from the same configuration, the
 * "Redis" section bound into the cache settings, the Redis database provider, a JSON serializer
 * under the key "Cache", the provider for large payloads, and the Redis provider, which the
 * IDistributedCache adapter wraps.
 */
using DormeVia.Storage.Registration;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Cache.Redis;
using Peldera.Distributed.Cache.Redis.Configuration;
using Peldera.Distributed.Cache.Redis.Db;
using Peldera.Distributed.Redis.Storage;
using Peldera.Distributed.Serialization;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;

/// <summary>
/// The host's part: the "Redis" settings, storage for large payloads, the Redis classes, and the
/// provider behind both cache interfaces.
/// </summary>
public static class CacheServices
{
    /// <summary>
    /// The Redis section is bound once, when AddCache runs, so later configuration changes don't
    /// reach it; the IDistributedCache factory resolves the same provider singleton, so both
    /// interfaces share one instance.
    /// </summary>
    public static IServiceCollection AddCache(this IServiceCollection services, IConfiguration configuration) =>
        services
            .AddStorage(configuration)
            .AddSingleton<IRedisCacheConfiguration>(configuration.GetSection("Redis").Get<RedisCacheConfiguration>()!)
            .AddSingleton<IRedisCacheDatabaseProvider, RedisCacheDatabaseProvider>()
            .AddKeyedSingleton<IDistributedSerializer, JsonDistributedSerializer>("Cache")
            .AddSingleton<IDeferredPayloadProvider, DeferredPayloadProvider>()
            .AddSingleton<IExtendedLogger, ExtendedLogger>()
            .AddSingleton<IDistributedCacheProvider, RedisCacheProvider>()
            .AddSingleton<IDistributedCache>(sp => new MicrosoftDistributedCache(sp.GetRequiredService<IDistributedCacheProvider>()));
}

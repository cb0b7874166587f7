/*
 * Adapts IDistributedCacheProvider to the Microsoft IDistributedCache interface, storing byte
 * arrays under the caller's key. Each synchronous method blocks on its async twin. Each async
 * method validates the key, checks the token once up front and then makes one provider call; the
 * token is not passed on to that call. GetExpiration reduces entry options to a single
 * time-to-live, with a default of 20 minutes.
 */
using Microsoft.Extensions.Caching.Distributed;

namespace Peldera.Distributed.Cache.Redis;

public class MicrosoftDistributedCache : IDistributedCache
{
    private readonly IDistributedCacheProvider _cacheProvider;

    private readonly TimeSpan _defaultExpiration;

    public MicrosoftDistributedCache(
        IDistributedCacheProvider cacheProvider,
        TimeSpan? defaultExpiration = null)
    {
        _cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
        _defaultExpiration = defaultExpiration ?? TimeSpan.FromMinutes(20);
    }

    public byte[]? Get(string key)
    {
        return GetAsync(key, CancellationToken.None).GetAwaiter().GetResult();
    }

    public async Task<byte[]?> GetAsync(string key, CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        token.ThrowIfCancellationRequested();

        return await _cacheProvider.GetValue<byte[]>(key);
    }

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
    {
        SetAsync(key, value, options, CancellationToken.None).GetAwaiter().GetResult();
    }

    public async Task SetAsync(
        string key,
        byte[] value,
        DistributedCacheEntryOptions options,
        CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        token.ThrowIfCancellationRequested();

        var expiration = GetExpiration(options);
        await _cacheProvider.PutValue(key, value, expiration);
    }

    public void Refresh(string key)
    {
        RefreshAsync(key, CancellationToken.None).GetAwaiter().GetResult();
    }

    public async Task RefreshAsync(string key, CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        token.ThrowIfCancellationRequested();

        // Renews by reading the entry with an expiration, which makes the provider reset its TTL
        // to the default expiration rather than to any sliding value given at write time. A
        // missing key stays absent.
        await _cacheProvider.GetValue<byte[]>(key, _defaultExpiration);
    }

    public void Remove(string key)
    {
        RemoveAsync(key, CancellationToken.None).GetAwaiter().GetResult();
    }

    public async Task RemoveAsync(string key, CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        token.ThrowIfCancellationRequested();

        await _cacheProvider.RemoveKey(key);
    }

    /// <summary>
    /// Precedence is absolute date, then relative-to-now, then sliding, then the default. Example:
    /// an AbsoluteExpiration 5 minutes ahead gives a 5-minute TTL, and one already past throws. A
    /// sliding value becomes a fixed TTL here.
    /// </summary>
    private TimeSpan GetExpiration(DistributedCacheEntryOptions? options)
    {
        if (options == null)
        {
            return _defaultExpiration;
        }

        if (options.AbsoluteExpiration.HasValue)
        {
            var absoluteTime = options.AbsoluteExpiration.Value;
            var now = DateTimeOffset.UtcNow;
            if (absoluteTime <= now)
            {
                throw new ArgumentException("Absolute expiration must be in the future", nameof(options));
            }

            return absoluteTime - now;
        }

        if (options.AbsoluteExpirationRelativeToNow.HasValue)
        {
            return options.AbsoluteExpirationRelativeToNow.Value;
        }

        return options.SlidingExpiration ?? _defaultExpiration;
    }
}

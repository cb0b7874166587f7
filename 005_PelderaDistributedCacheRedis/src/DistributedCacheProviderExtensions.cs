/*
 * Convenience wrappers over IDistributedCacheProvider.PutValue. One reads first and runs the
 * creator only on a miss, one always runs the creator and stores its result, and two turn an
 * integer expiration in seconds or milliseconds into a TimeSpan.
 */
namespace Peldera.Distributed.Cache.Redis;

public static class DistributedCacheProviderExtensions
{
    public static async Task<T> PutOrGetValue<T>(this IDistributedCacheProvider cacheProvider, string key,
        Func<T> creator,
        TimeSpan keyExpirationTime)
    {
        var existingValue = await cacheProvider.GetValue<T>(key);
        // A miss and a stored default(T) look the same here. A cached 0 for int or false for bool
        // counts as absent, so creator runs and overwrites it. Nothing locks between the read and
        // the write.
        if (!EqualityComparer<T>.Default.Equals(existingValue, default))
        {
            return existingValue;
        }

        var valueToStore = creator();
        await cacheProvider.PutValue(key, valueToStore, keyExpirationTime);
        return valueToStore;
    }

    public static async Task<T> PutValue<T>(this IDistributedCacheProvider cacheProvider, string key,
        Func<T> creator,
        TimeSpan keyExpirationTime)
    {
        var valueToStore = creator();
        await cacheProvider.PutValue(key, valueToStore, keyExpirationTime);
        return valueToStore;
    }

    public static Task<bool> PutSeconds<T>(this IDistributedCacheProvider cacheProvider, string key, T value,
        int keyExpirationTimeInSeconds)
    {
        return cacheProvider.PutValue(key, value, TimeSpan.FromSeconds(keyExpirationTimeInSeconds));
    }

    public static async Task<bool> PutMilliseconds<T>(this IDistributedCacheProvider cacheProvider, string key,
        T value, int keyExpirationTimeInMilliseconds)
    {
        return await cacheProvider.PutValue(key, value, TimeSpan.FromMilliseconds(keyExpirationTimeInMilliseconds));
    }
}

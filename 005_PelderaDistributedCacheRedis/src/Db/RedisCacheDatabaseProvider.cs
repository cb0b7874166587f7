using Peldera.Distributed.Cache.Redis.Configuration;
using StackExchange.Redis;

namespace Peldera.Distributed.Cache.Redis.Db;

public interface IRedisCacheDatabaseProvider
{
    IConnectionMultiplexer ConnectionMultiplexer { get; }

    IDatabase GetDatabase();
}

/// <summary>
/// One ConnectionMultiplexer shared by every caller, connected on first use; a failed connection
/// is not remembered, so the next call tries again.
/// </summary>
public sealed class RedisCacheDatabaseProvider(IRedisCacheConfiguration configuration) : IRedisCacheDatabaseProvider, IDisposable
{
    private readonly Lazy<ConnectionMultiplexer> _connection = new(
        () => StackExchange.Redis.ConnectionMultiplexer.Connect(configuration.ConnectionString),
        LazyThreadSafetyMode.PublicationOnly);

    public IConnectionMultiplexer ConnectionMultiplexer => _connection.Value;

    public IDatabase GetDatabase() => _connection.Value.GetDatabase();

    public void Dispose()
    {
        if (_connection.IsValueCreated)
        {
            _connection.Value.Dispose();
        }
    }
}

// Cache example: reads the settings file named first, builds the cache the way a host does
// (CacheServices), then runs each call named after it and prints what comes back.
using System.Text;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Cache.Redis;

// Configuration comes only from the JSON file named by args[0] and from environment variables;
// because they are added later, environment variables override file values that have the same key.
var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
builder.Configuration.AddJsonFile(Path.GetFullPath(args[0])).AddEnvironmentVariables();
builder.Logging.AddConfiguration(builder.Configuration.GetSection("Logging")).AddConsole();
builder.Services.AddCache(builder.Configuration);

using var host = builder.Build();
var cache = host.Services.GetRequiredService<IDistributedCacheProvider>();
var distributed = host.Services.GetRequiredService<IDistributedCache>();
// Every argument after the settings file is read left to right, and each call takes exactly as
// many arguments as its arm dequeues, so "put a b 30 get a" stores "b" under "a" for 30 seconds
// and then reads it back. Too few arguments make Dequeue throw InvalidOperationException, which
// the catch below prints.
var queue = new Queue<string>(args.Skip(1));
string Next() => queue.Dequeue();
// Whole seconds only; a value that isn't an integer throws FormatException, which is printed like
// any other failure.
TimeSpan Seconds() => TimeSpan.FromSeconds(int.Parse(Next()));

while (queue.Count > 0)
{
    var call = Next();
    try
    {
        object? result = call switch
        {
            "put" => await cache.PutValue(Next(), Next(), Seconds()),
            "put-record" => await cache.PutValue(Next(), new Sample(Next(), int.Parse(Next())), Seconds()),
            "put-big" => await cache.PutValue(Next(), new string('x', int.Parse(Next())), Seconds()),
            "put-seconds" => await cache.PutSeconds(Next(), Next(), int.Parse(Next())),
            "put-ms" => await cache.PutMilliseconds(Next(), Next(), int.Parse(Next())),
            "put-or-get" => await PutOrGet(Next(), Next()),
            "set-nx" => await cache.SetNxValue(Next(), Next(), Seconds()),
            "get" => await cache.GetValue<string>(Next()),
            "get-length" => (await cache.GetValue<string>(Next()))?.Length,
            "get-refresh" => await cache.GetValue<string>(Next(), Seconds()),
            "get-record" => await cache.GetValue<Sample>(Next()),
            "remove" => await cache.RemoveKey(Next()),
            "remove-prefix" => await cache.RemoveByPrefix(Next()),
            "group-put" => await cache.PutGroupValue(Next(), Next(), Next(), Seconds()),
            "group-get" => await cache.GetGroupValue<string>(Next(), Next()),
            "group-remove-field" => await cache.RemoveGroupField(Next(), Next()),
            "group-remove" => await cache.RemoveGroup(Next()),
            "dc-set" => await DistributedSet(Next(), Next(), Next(), int.Parse(Next())),
            "dc-get" => await distributed.GetAsync(Next()) is { } bytes ? Encoding.UTF8.GetString(bytes) : null,
            "dc-refresh" => await Done(distributed.RefreshAsync(Next())),
            "dc-remove" => await Done(distributed.RemoveAsync(Next())),
            _ => throw new ArgumentException($"unknown call {call}"),
        };
        // A miss or a null result prints as "(none)".
        Console.WriteLine($"{call}: {result ?? "(none)"}");
    }
    catch (Exception e)
    {
        // A failing call is printed and the loop goes on; any arguments it already dequeued stay
        // consumed.
        Console.WriteLine($"{call}: {e.GetType().Name}: {e.Message}");
    }
}

async Task<string> PutOrGet(string key, string value)
{
    var created = false;
    // The creator only flips the flag, so the output shows whether the value was made now or was
    // already cached.
    var stored = await cache.PutOrGetValue(key, () => { created = true; return value; }, TimeSpan.FromMinutes(1));
    return $"{stored} (creator ran: {created})";
}

// KIND is absolute (seconds from now), relative or sliding.
async Task<string> DistributedSet(string key, string value, string kind, int seconds)
{
    // Any kind other than "absolute" or "relative" falls through to sliding expiration.
    var options = kind switch
    {
        "absolute" => new DistributedCacheEntryOptions { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(seconds) },
        "relative" => new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(seconds) },
        _ => new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromSeconds(seconds) },
    };
    // Stored as UTF-8 bytes, the same encoding dc-get decodes with.
    await distributed.SetAsync(key, Encoding.UTF8.GetBytes(value), options);
    return "ok";
}

// Turns a Task that has no result into "ok", so it fits the switch's object result.
static async Task<string> Done(Task task)
{
    await task;
    return "ok";
}

/// <summary>
/// A positional record, so a value read back compares and prints by its members.
/// </summary>
internal sealed record Sample(string Name, int Count);

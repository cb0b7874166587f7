using DormeVia.Storage.Abstractions;
using Peldera.Distributed.Cache.Redis.Configuration;
using Peldera.Distributed.Redis.Common;

namespace Peldera.Distributed.Redis.Storage;

/// <summary>
/// A payload as stored in Redis: the value itself, or the storage key that holds it.
/// </summary>
public interface IDeferredPayload
{
    bool IsInStorage { get; }

    string? Payload { get; }
}

public interface IDeferredPayloadProvider
{
    Task<IDeferredPayload> CreateDeferredPayload(string serviceName, string serializedValue);

    Task<string?> GetPayload(IDeferredPayload deferredPayload);
}

/// <summary>
/// Keeps a serialized value larger than the configured threshold in storage, under
/// "serviceName/guid", and hands back that key; smaller values stay inline.
/// </summary>
public sealed class DeferredPayloadProvider(IStorageClient storageClient, IRedisCacheConfiguration configuration)
    : IDeferredPayloadProvider
{
    public async Task<IDeferredPayload> CreateDeferredPayload(string serviceName, string serializedValue)
    {
        if (serializedValue.SizeInBytes() <= configuration.StoragePayloadThresholdInBytes)
        {
            return new DeferredPayload(false, serializedValue);
        }

        var key = $"{serviceName}/{Guid.NewGuid():N}";
        await storageClient.UploadStringAsync(serializedValue, key);
        return new DeferredPayload(true, key);
    }

    public async Task<string?> GetPayload(IDeferredPayload deferredPayload)
    {
        if (!deferredPayload.IsInStorage)
        {
            return deferredPayload.Payload;
        }

        using var reader = new StreamReader(await storageClient.GetObjectAsync(deferredPayload.Payload!));
        return await reader.ReadToEndAsync();
    }

    private sealed record DeferredPayload(bool IsInStorage, string? Payload) : IDeferredPayload;
}

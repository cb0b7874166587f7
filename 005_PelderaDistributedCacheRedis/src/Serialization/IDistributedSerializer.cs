/*
 * Converts cached values to text and back; the JSON implementation uses System.Text.Json with
 * default options both ways.
 */
using System.Text.Json;

namespace Peldera.Distributed.Serialization;

public interface IDistributedSerializer
{
    string Serialize<T>(T value);

    T? Deserialize<T>(string value);
}

public sealed class JsonDistributedSerializer : IDistributedSerializer
{
    public string Serialize<T>(T value) => JsonSerializer.Serialize(value);

    public T? Deserialize<T>(string value) => JsonSerializer.Deserialize<T>(value);
}

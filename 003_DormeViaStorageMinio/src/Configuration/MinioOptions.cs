namespace DormeVia.Storage.Minio.Configuration;

/// <summary>
/// Connection settings that MinioFactory turns into a client; blank values keep the client's
/// defaults.
/// </summary>
public record MinioOptions
{
    public string? Endpoint { get; init; }
    public string? AccessKey { get; init; }
    public string? SecretKey { get; init; }
    public string? Region { get; init; }
    public string? SessionToken { get; init; }
    public bool UseSsl { get; init; }
}

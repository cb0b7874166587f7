namespace DormeVia.Storage.Registration.Configuration;

/// <summary>
/// Represents the configuration settings for a Minio server.
/// </summary>
public class MinioConfiguration
{
    /// <summary>
    /// Gets the URL of the MinIO server.
    /// </summary>
    /// <value>
    /// The URL as a string.
    /// </value>
    public required string Endpoint { get; init; }

    /// <summary>
    /// Gets the access key used for authentication with the Minio server.
    /// </summary>
    /// <value>
    /// The access key as a string.
    /// </value>
    public required string AccessKey { get; init; }

    /// <summary>
    /// Gets the secret key associated with the access key.
    /// </summary>
    /// <value>
    /// The secret key as a string.
    /// </value>
    public required string SecretKey { get; init; }

    /// <summary>
    /// Gets a value indicating whether to use SSL (Secure Sockets Layer) for secure communication.
    /// </summary>
    /// <value>
    /// <c>true</c> if SSL should be used; otherwise, <c>false</c>.
    /// </value>
    public bool UseSsl { get; init; }

    /// <summary>
    /// Gets the region name for the Minio instance.
    /// </summary>
    /// <value>
    /// The region name.
    /// </value>
    public string Region { get; init; } = "";
}

namespace DormeVia.Storage.Registration.Configuration;

/// <summary>
/// Represents AWS credentials configuration.
/// </summary>
public class AwsCredentialsConfiguration
{
    /// <summary>
    /// Gets the AWS access key.
    /// Used for access key and secret authentication.
    /// </summary>
    public string? AccessKey { get; init; }

    /// <summary>
    /// Gets the AWS secret key.
    /// Used for access key and secret authentication.
    /// </summary>
    public string? SecretKey { get; init; }

    /// <summary>
    /// Gets the AWS session token (optional).
    /// Used for temporary credentials.
    /// </summary>
    public string? SessionToken { get; init; }
}

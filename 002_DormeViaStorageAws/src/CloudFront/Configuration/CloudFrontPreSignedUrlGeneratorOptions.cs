namespace DormeVia.Storage.Aws.CloudFront.Configuration;

/// <summary>
/// Settings bound from the "CloudFront" section: the distribution's address, the key pair whose
/// private key (a PEM file) signs the links, and the default link lifetime.
/// </summary>
public record CloudFrontPreSignedUrlGeneratorOptions
{
    public required string DistributionUrl { get; init; }

    public string BaseStoragePath { get; init; } = "";

    public required string KeyPairId { get; init; }

    public required string PrivateKeyPath { get; init; }

    public int UrlExpirationInMinutes { get; init; } = 30;
}

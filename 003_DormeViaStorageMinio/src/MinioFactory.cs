/*
 * Builds a MinIO client from MinioOptions by applying each configured setting to a fresh builder,
 * skipping any that is blank. SSL is switched on by either the UseSsl flag or an https endpoint,
 * and an http endpoint never turns it off.
 */
using System;
using DormeVia.Storage.Minio.Configuration;
using Minio;

namespace DormeVia.Storage.Minio
{
    public static class MinioFactory
    {
        public static IMinioClient CreateClient(MinioOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            var client = new MinioClient();

            if (options.UseSsl)
            {
                client.WithSSL();
            }

            if (!string.IsNullOrWhiteSpace(options.Endpoint))
            {
                var endpoint = options.Endpoint;
                if (!endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    endpoint = $"http://{endpoint}";
                }

                if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
                {
                    client.WithEndpoint(uri.Host, uri.Port);
                    if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                    {
                        client.WithSSL();
                    }
                }
                else
                {
                    // When the text cannot be parsed into a host, it is passed to the client
                    // unchanged.
                    client.WithEndpoint(options.Endpoint);
                }
            }

            // The keys are only set as a pair, so one key without the other leaves the client with
            // no credentials.
            if (!string.IsNullOrWhiteSpace(options.AccessKey) && !string.IsNullOrWhiteSpace(options.SecretKey))
            {
                client.WithCredentials(options.AccessKey, options.SecretKey);
            }

            if (!string.IsNullOrWhiteSpace(options.Region))
            {
                client.WithRegion(options.Region);
            }

            if (!string.IsNullOrWhiteSpace(options.SessionToken))
            {
                client.WithSessionToken(options.SessionToken);
            }

            return client.Build();
        }
    }
}

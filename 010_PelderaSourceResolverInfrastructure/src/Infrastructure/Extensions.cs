using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using RestSharp;

namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    public static class FileSystemExtensions
    {
        /// <summary>
        /// Reads the whole file; a file that cannot be read is logged and reads as empty.
        /// </summary>
        public static async Task<string> ReadFileAsync(this IFileSystem fileSystem, string path, IExtendedLogger logger,
            CancellationToken cancellationToken)
        {
            try
            {
                return await fileSystem.File.ReadAllTextAsync(path, cancellationToken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.Warning($"Could not read file {path}", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes the file; a failure is logged, not thrown.
        /// </summary>
        public static void DeleteFile(this IFileSystem fileSystem, string path, IExtendedLogger logger)
        {
            try
            {
                fileSystem.File.Delete(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.Warning($"Could not delete file {path}", e);
            }
        }
    }
}

namespace Peldera.SourceResolver.Infrastructure.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// True when a request to the URL fails or answers with an error status.
        /// </summary>
        public static async Task<bool> UrlIsUnreachable(this IRestClient restClient, string url, Method method)
        {
            try
            {
                var response = await restClient.ExecuteAsync(new RestRequest(url, method));
                return !response.IsSuccessful;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}

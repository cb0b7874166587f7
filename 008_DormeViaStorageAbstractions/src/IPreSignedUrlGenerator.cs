namespace DormeVia.Storage.Abstractions;

/// <summary>
/// Hands out time-limited links that allow a GET (download) or a PUT (upload) of one object.
/// </summary>
public interface IPreSignedUrlGenerator
{
    Task<Uri> GenerateDownloadUrlAsync(string relativePath, TimeSpan? expiration = null);

    Task<Uri> GenerateUploadUrlAsync(string relativePath, TimeSpan? expiration = null);
}

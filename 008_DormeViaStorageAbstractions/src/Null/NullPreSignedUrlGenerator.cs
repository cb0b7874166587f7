namespace DormeVia.Storage.Abstractions.Null;

/// <summary>
/// Link generator for testing purposes: every link is about:blank and leads nowhere.
/// </summary>
public sealed class NullPreSignedUrlGenerator : IPreSignedUrlGenerator
{
    private static readonly Uri Blank = new("about:blank");

    public Task<Uri> GenerateDownloadUrlAsync(string relativePath, TimeSpan? expiration = null) =>
        Task.FromResult(Blank);

    public Task<Uri> GenerateUploadUrlAsync(string relativePath, TimeSpan? expiration = null) =>
        Task.FromResult(Blank);
}

using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Infrastructure.Utils;

/// <summary>
/// Runs its action once, on the first Dispose; a failure of the action is logged, not thrown.
/// </summary>
public sealed class Disposable(Action onDispose, IExtendedLogger logger) : IDisposable
{
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            onDispose();
        }
        catch (Exception e)
        {
            logger.Warning("Dispose action failed.", e);
        }
    }
}

/// <summary>
/// A temporary folder that Dispose deletes with everything in it.
/// </summary>
public sealed class DisposableFolder(string folderPath, IExtendedLogger logger,
    IOperatingSystemProvider operatingSystemProvider, IFileSystem fileSystem) : IDisposable
{
    public void Dispose()
    {
        if (!fileSystem.Directory.Exists(folderPath))
        {
            return;
        }

        try
        {
            if (operatingSystemProvider.IsWindows())
            {
                // Read-only files would stop the delete on Windows.
                foreach (var file in fileSystem.Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
                {
                    fileSystem.File.SetAttributes(file, FileAttributes.Normal);
                }
            }

            fileSystem.Directory.Delete(folderPath, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            logger.Warning($"Could not delete folder {folderPath}", e);
        }
    }
}

public static class PathUtil
{
    /// <summary>
    /// Quotes a path for the shell: single quotes on Linux and macOS, where a quote inside the path
    /// is closed, escaped and reopened, and double quotes on Windows.
    /// </summary>
    public static string SanitizeFilePath(IOperatingSystemProvider operatingSystemProvider, string path) =>
        operatingSystemProvider.IsWindows()
            ? $"\"{path}\""
            : $"'{path.Replace("'", "'\\''")}'";
}

public static class ToolVersionParser
{
    /// <summary>
    /// The version group of the first line that matches <paramref name="versionRegex"/>, or empty
    /// when no line matches.
    /// </summary>
    public static string ParseToolVersion(IExtendedLogger logger, string tool, string versionOutput, Regex versionRegex)
    {
        foreach (var line in versionOutput.Split('\n', StringSplitOptions.TrimEntries))
        {
            var match = versionRegex.Match(line);
            if (match.Success)
            {
                return match.Groups["version"].Value;
            }
        }

        logger.Warning($"Could not parse the version of {tool}", data: new { versionOutput });
        return string.Empty;
    }
}

public static class TaskExtensions
{
    public static Task<T> ToTask<T>(this T value) => Task.FromResult(value);
}

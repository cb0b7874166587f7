namespace Peldera.Logging.Abstractions.Interfaces;

/// <summary>
/// Logger whose entries carry an optional exception and an optional data object logged with them.
/// </summary>
public interface IExtendedLogger
{
    void Debug(string message, Exception? exception = null, object? data = null);

    void Info(string message, Exception? exception = null, object? data = null);

    void Warning(string message, Exception? exception = null, object? data = null);

    void Error(string message, Exception? exception = null, object? data = null);
}

/*
 * Maps the four-level logger interface onto Microsoft.Extensions.Logging, with each level method
 * forwarding to one helper and its matching LogLevel. The message is passed as an argument to a
 * fixed "{Message}" template rather than used as the template, so braces in message text are never
 * read as placeholders.
 */
using Microsoft.Extensions.Logging;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging;

/// <summary>
/// IExtendedLogger over Microsoft.Extensions.Logging: the data object is logged as the Data field.
/// </summary>
public sealed class ExtendedLogger(ILogger<ExtendedLogger> logger) : IExtendedLogger
{
    public void Debug(string message, Exception? exception = null, object? data = null) =>
        Log(LogLevel.Debug, message, exception, data);

    public void Info(string message, Exception? exception = null, object? data = null) =>
        Log(LogLevel.Information, message, exception, data);

    public void Warning(string message, Exception? exception = null, object? data = null) =>
        Log(LogLevel.Warning, message, exception, data);

    public void Error(string message, Exception? exception = null, object? data = null) =>
        Log(LogLevel.Error, message, exception, data);

    private void Log(LogLevel level, string message, Exception? exception, object? data)
    {
        // The Data property is added only when data is given, so entries without data carry no
        // empty Data field.
        if (data is null)
        {
            logger.Log(level, exception, "{Message}", message);
        }
        else
        {
            logger.Log(level, exception, "{Message} {Data}", message, data);
        }
    }
}

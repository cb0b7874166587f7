/*
 * Builds a metric fluently and writes it as one Debug log entry whose data carries the name,
 * value, unit and flattened dimensions.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics.Extensions;

public static class MetricExtensions
{
    /// <summary>
    /// Starts a metric named <paramref name="name"/>; Send records it as one structured log entry.
    /// </summary>
    public static MetricBuilder BuildMetric(this IExtendedLogger logger, string name) => new(logger, name);
}

public sealed class MetricBuilder(IExtendedLogger logger, string name)
{
    private readonly Dictionary<string, string> _dimensions = new();
    private long _value;
    /// <summary>
    /// The value stays 0 and the unit "Count" unless WithBytesValue is called.
    /// </summary>
    private string _unit = "Count";

    public MetricBuilder WithDimension(string dimension, string value)
    {
        // Setting the same dimension again replaces its earlier value.
        _dimensions[dimension] = value;
        return this;
    }

    public MetricBuilder WithBytesValue(long bytes)
    {
        _value = bytes;
        _unit = "Bytes";
        return this;
    }

    /// <summary>
    /// Dimensions are flattened into key=value pairs separated by ", ". Send can be called more
    /// than once, logging one entry each time.
    /// </summary>
    public void Send() =>
        logger.Debug($"Metric {name}", data: new { Metric = name, Value = _value, Unit = _unit, Dimensions = string.Join(", ", _dimensions.Select(d => $"{d.Key}={d.Value}")) });
}

// Stand-in for the OpenTelemetry.Instrumentation.AWS package (not served here): the two
// AddAWSInstrumentation extensions subscribe the providers to the AWS SDK's activity source and meters.
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;

namespace OpenTelemetry;

public static class AWSInstrumentationExtensions
{
    public static TracerProviderBuilder AddAWSInstrumentation(this TracerProviderBuilder builder)
        => builder.AddSource("Amazon.AWS.AWSClientInstrumentation", "AWSSDK.*");

    public static MeterProviderBuilder AddAWSInstrumentation(this MeterProviderBuilder builder)
        => builder.AddMeter("AWSSDK.*");
}

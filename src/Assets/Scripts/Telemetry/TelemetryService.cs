using System.Diagnostics;
using OpenTelemetry;
using OpenTelemetry.Trace;

namespace Telemetry
{
    // Starts the OpenTelemetry tracer provider that records the activities of the program's source.
    public class TelemetryService
    {
        public const string SourceName = "oa-app";

        public ActivitySource ActivitySource { get; } = new ActivitySource(SourceName);

        private readonly TracerProvider tracerProvider;

        public TelemetryService()
        {
            tracerProvider = Sdk.CreateTracerProviderBuilder()
                .AddSource(SourceName)
                .SetSampler(new AlwaysOnSampler())
                .Build();
        }
    }
}

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;
    using OpenTelemetry.Metrics;
    using OpenTelemetry.Trace;

    /// <summary>
    /// The providers built for one configuration; any of them may be null. Dispose flushes and
    /// shuts them down.
    /// </summary>
    internal sealed class TelemetryInfrastructure : IDisposable
    {
        public MeterProvider MeterProvider { get; set; }

        public TracerProvider TracerProvider { get; set; }

        public Tracer Tracer { get; set; }

        public void Dispose()
        {
            TracerProvider?.Dispose();
            MeterProvider?.Dispose();
        }
    }
}

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;

    /// <summary>
    /// Endpoints are full OTLP/HTTP signal URLs (…/v1/metrics, …/v1/traces); an empty one turns
    /// its signal off.
    /// </summary>
    internal sealed class TelemetryConfiguration
    {
        public bool CollectMetrics { get; set; }

        public string MetricsEndpoint { get; set; }

        public bool CollectTraces { get; set; }

        public string TracesEndpoint { get; set; }

        public TimeSpan ExportInterval { get; set; }
    }
}

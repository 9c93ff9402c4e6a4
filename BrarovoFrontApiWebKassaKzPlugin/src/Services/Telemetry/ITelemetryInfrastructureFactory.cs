namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System.Diagnostics.Metrics;
    using System.Net.Http;
    using OpenTelemetry.Resources;

    internal interface ITelemetryInfrastructureFactory
    {
        /// <summary>
        /// Builds the exporting providers for the meter; authHeader is in OTLP header form
        /// (key=value) or null.
        /// </summary>
        TelemetryInfrastructure Create(
            Meter meter,
            ResourceBuilder resourceBuilder,
            TelemetryConfiguration configuration,
            HttpClient httpClient,
            string authHeader);
    }
}

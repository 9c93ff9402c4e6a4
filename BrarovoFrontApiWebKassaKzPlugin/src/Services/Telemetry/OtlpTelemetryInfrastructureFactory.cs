/*
 * Builds OpenTelemetry metric and trace providers from the given meter, resource and
 * configuration, each exporting over OTLP HTTP/protobuf through the supplied HttpClient. Each
 * provider is created only when its collection flag is on and its endpoint is non-empty. Otherwise
 * it stays null, and the result carries those nulls.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using OpenTelemetry;
    using OpenTelemetry.Exporter;
    using OpenTelemetry.Metrics;
    using OpenTelemetry.Resources;
    using OpenTelemetry.Trace;
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Http;

    [ExcludeFromCodeCoverage]
    internal sealed class OtlpTelemetryInfrastructureFactory : ITelemetryInfrastructureFactory
    {
        public TelemetryInfrastructure Create(
            System.Diagnostics.Metrics.Meter meter,
            ResourceBuilder resourceBuilder,
            TelemetryConfiguration configuration,
            HttpClient httpClient,
            string authHeader)
        {
            // Stay null for any signal that is disabled or has no endpoint.
            MeterProvider meterProvider = null;
            TracerProvider tracerProvider = null;
            Tracer tracer = null;

            // A metrics endpoint without the flag, or the flag without an endpoint, gives no meter
            // provider.
            if (configuration.CollectMetrics && !string.IsNullOrEmpty(configuration.MetricsEndpoint))
            {
                meterProvider = Sdk.CreateMeterProviderBuilder()
                    .AddMeter(meter.Name)
                    .SetResourceBuilder(resourceBuilder)
                    .AddOtlpExporter((exporterOptions, readerOptions) =>
                    {
                        // When authHeader is null, the exporter keeps its own default Headers.
                        // When it is set, the string goes into the OTLP exporter's Headers option
                        // as given.
                        if (authHeader != null)
                            exporterOptions.Headers = authHeader;
                        exporterOptions.Endpoint = new System.Uri(configuration.MetricsEndpoint);
                        exporterOptions.Protocol = OtlpExportProtocol.HttpProtobuf;
                        // The exporter uses this one HttpClient instead of creating its own.
                        exporterOptions.HttpClientFactory = () => httpClient;
                        // With delta temporality, each export reports only the change since the
                        // previous export, not running totals.
                        readerOptions.TemporalityPreference = MetricReaderTemporalityPreference.Delta;
                        // Converts the interval to whole milliseconds, so 30 seconds becomes
                        // 30000.
                        readerOptions.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds =
                            (int)configuration.ExportInterval.TotalMilliseconds;
                    })
                    .Build();
            }

            if (configuration.CollectTraces && !string.IsNullOrEmpty(configuration.TracesEndpoint))
            {
                // Traces come from the activity source that shares the meter's name.
                tracerProvider = Sdk.CreateTracerProviderBuilder()
                    .AddSource(meter.Name)
                    .SetResourceBuilder(resourceBuilder)
                    .SetSampler(new AlwaysOnSampler())
                    .AddOtlpExporter(options =>
                    {
                        if (authHeader != null)
                            options.Headers = authHeader;
                        options.Endpoint = new System.Uri(configuration.TracesEndpoint);
                        options.Protocol = OtlpExportProtocol.HttpProtobuf;
                        options.HttpClientFactory = () => httpClient;
                    })
                    .Build();
                // The tracer exists only when the trace provider was built. It carries the meter's
                // name and version.
                tracer = tracerProvider.GetTracer(meter.Name, meter.Version);
            }

            // Any member may be null; callers must check each one.
            return new TelemetryInfrastructure
            {
                MeterProvider = meterProvider,
                TracerProvider = tracerProvider,
                Tracer = tracer
            };
        }
    }
}

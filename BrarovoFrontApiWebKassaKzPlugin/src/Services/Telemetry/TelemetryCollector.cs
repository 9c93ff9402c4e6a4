namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.Metrics;
    using System.Net.Http;
    using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
    using OpenTelemetry.Metrics;
    using OpenTelemetry.Resources;
    using OpenTelemetry.Trace;

    /// <summary>
    /// Owns the meter and the providers built for it. Each operation name gets the counters
    /// "webkassa.&lt;name&gt;.success" and "webkassa.&lt;name&gt;.failed", and a span when traces are on.
    /// </summary>
    internal sealed class TelemetryCollector : ITelemetryCollector
    {
        public const string MeterName = "Brarovo.Front.Api.WebKassaKzPlugin";

        private readonly IPluginLogger logger;
        private readonly ITelemetryInfrastructureFactory infrastructureFactory;
        private readonly HttpClient httpClient;
        private readonly ConcurrentDictionary<string, MetricsOperation> operationCounters =
            new ConcurrentDictionary<string, MetricsOperation>(StringComparer.Ordinal);
        private Meter meter;
        private Counter<long> pluginStarted;
        private Counter<long> fiscalizationSent;
        private TelemetryInfrastructure infrastructure;

        /// <summary>
        /// The HttpClient is the container's singleton one, which gzips bodies sent with SendAsync
        /// (the exporter's .NET Framework build; its .NET 8+ build sends synchronously, past the
        /// handler, so there the bodies go uncompressed).
        /// </summary>
        public TelemetryCollector(
            IPluginLogger logger,
            ITelemetryInfrastructureFactory infrastructureFactory,
            HttpClient httpClient)
        {
            this.logger = logger;
            this.infrastructureFactory = infrastructureFactory;
            this.httpClient = httpClient;
        }

        public void Start(TelemetryConfiguration configuration, string authHeader)
        {
            if (meter != null)
            {
                throw new InvalidOperationException("The telemetry collector is already started.");
            }

            var version = typeof(TelemetryCollector).Assembly.GetName().Version?.ToString();
            meter = new Meter(MeterName, version);
            pluginStarted = meter.CreateCounter<long>("webkassa.plugin.started", description: "Cash register starts");
            fiscalizationSent = meter.CreateCounter<long>(
                "webkassa.fiscalization.sent", description: "Cheques delivered to WebKassa");

            var resourceBuilder = ResourceBuilder.CreateDefault()
                .AddService(MeterName, serviceVersion: version)
                .AddAttributes(new[] { new KeyValuePair<string, object>("host.name", Environment.MachineName) });
            infrastructure = infrastructureFactory.Create(meter, resourceBuilder, configuration, httpClient, authHeader);
        }

        /// <summary>
        /// The counters of a name are made once (MetricsOperation holds no per-call state) and
        /// reused; the span, when traces are on, is new for every call.
        /// </summary>
        public ITelemetryOperation StartOperation(string operationName)
        {
            if (meter == null)
            {
                return new ComplexTelemetryOperation(logger);
            }

            var counters = operationCounters.GetOrAdd(operationName, name => new MetricsOperation(
                meter.CreateCounter<long>($"webkassa.{name}.success"),
                meter.CreateCounter<long>($"webkassa.{name}.failed")));
            var tracer = infrastructure?.Tracer;
            return tracer == null
                ? new ComplexTelemetryOperation(logger, counters)
                : new ComplexTelemetryOperation(logger, counters, new SpanOperation(tracer.StartActiveSpan(operationName)));
        }

        public void TrackPluginStarted() => pluginStarted?.Add(1);

        public void TrackFiscalizationSent() => fiscalizationSent?.Add(1);

        /// <summary>
        /// The providers go first, so their last export still sees the meter's instruments.
        /// Safe to call more than once (the container disposes transients it made, too).
        /// </summary>
        public void Dispose()
        {
            var toDispose = infrastructure;
            infrastructure = null;
            toDispose?.Dispose();
            meter?.Dispose();
        }
    }
}

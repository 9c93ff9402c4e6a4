namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    /// <summary>
    /// One instance serves every cash register. No member throws: telemetry errors are logged.
    /// </summary>
    internal interface ITelemetryService
    {
        /// <summary>
        /// May be called on every cash-register start: the same arguments again change nothing,
        /// new ones replace (and flush) the running export. An empty URL exports nothing.
        /// exportInterval is in minutes.
        /// </summary>
        void Initialize(string collectorUrl, string authToken, bool collectMetrics, bool collectTraces, int exportInterval);

        void TrackPluginStarted();

        void TrackFiscalizationSent();

        /// <summary>
        /// Counts success/failure per operation name and, with traces on, records a span.
        /// </summary>
        ITelemetryOperation StartOperation(string operationName);
    }
}

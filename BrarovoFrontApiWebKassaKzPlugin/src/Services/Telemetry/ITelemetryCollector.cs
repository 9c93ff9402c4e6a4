namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;

    /// <summary>
    /// The meter, its instruments and the exporting providers of one configuration. Created
    /// through TelemetryCollectorFactory; Dispose flushes what is left and stops exporting.
    /// </summary>
    internal interface ITelemetryCollector : IDisposable
    {
        /// <summary>
        /// Called once, right after creation.
        /// </summary>
        void Start(TelemetryConfiguration configuration, string authHeader);

        ITelemetryOperation StartOperation(string operationName);

        void TrackPluginStarted();

        void TrackFiscalizationSent();
    }
}

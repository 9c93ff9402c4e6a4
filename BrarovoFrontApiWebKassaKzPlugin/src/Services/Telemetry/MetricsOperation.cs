/*
 * Counts the outcomes of one operation: success adds one to the success counter, failure adds one
 * to the fails counter. It holds nothing to release.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Metrics;

    [ExcludeFromCodeCoverage]
    internal sealed class MetricsOperation : ITelemetryOperation
    {
        private readonly Counter<long> successCounter;
        private readonly Counter<long> failsCounter;

        public MetricsOperation(Counter<long> successCounter, Counter<long> failsCounter)
        {
            this.successCounter = successCounter;
            this.failsCounter = failsCounter;
        }

        /// <summary>
        /// Nothing to release: the counters belong to whoever created them.
        /// </summary>
        public void Dispose()
        {
        }

        public void SetSuccessStatus()
        {
            this.successCounter.Add(1);
        }

        /// <summary>
        /// The exception is ignored, and only the fail count grows.
        /// </summary>
        public void SetFailedStatus(System.Exception exception)
        {
            this.failsCounter.Add(1);
        }
    }
}

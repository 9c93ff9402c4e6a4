namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// Takes a new collector from the container (registered transient) and starts it.
    /// </summary>
    internal sealed class TelemetryCollectorFactory
    {
        private readonly IServiceProvider serviceProvider;

        public TelemetryCollectorFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// If Start throws, the collector is disposed before the exception goes on.
        /// </summary>
        public ITelemetryCollector Create(TelemetryConfiguration configuration, string authHeader)
        {
            var collector = serviceProvider.GetRequiredService<ITelemetryCollector>();
            try
            {
                collector.Start(configuration, authHeader);
                return collector;
            }
            catch
            {
                collector.Dispose();
                throw;
            }
        }
    }
}

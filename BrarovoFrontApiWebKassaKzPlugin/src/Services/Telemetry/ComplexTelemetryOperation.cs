/*
 * Fans each ITelemetryOperation call out to a fixed array of operations, in array order. A failure
 * in one operation is logged as a warning and does not stop the rest, so callers can report status
 * and dispose through one object.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;
    using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;

    internal sealed class ComplexTelemetryOperation : ITelemetryOperation
    {
        /// <summary>
        /// Fixed at construction from the params array. With no arguments it is empty, and every
        /// method returns at once.
        /// </summary>
        private readonly ITelemetryOperation[] operations;
        private readonly IPluginLogger logger;

        public ComplexTelemetryOperation(IPluginLogger logger, params ITelemetryOperation[] operations)
        {
            this.operations = operations;
            this.logger = logger;
        }

        public void Dispose()
        {
            // An empty array means there is nothing to dispose, so the method returns before the
            // loop.
            if (operations.Length == 0)
            {
                return;
            }

            // One operation throwing is logged, and the operations after it still get the call.
            foreach (var operation in operations)
            {
                try
                {
                    operation.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Warn($"Telemetry error (operation.dispose): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Same fan-out as Dispose: each operation gets the success status, and a throw from one is
        /// logged and skipped.
        /// </summary>
        public void SetSuccessStatus()
        {
            if (operations.Length == 0)
            {
                return;
            }

            foreach (var operation in operations)
            {
                try
                {
                    operation.SetSuccessStatus();
                }
                catch (Exception ex)
                {
                    logger.Warn($"Telemetry error (operation.success): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The same exception instance goes to every operation. Errors raised while recording it
        /// are logged, not rethrown.
        /// </summary>
        public void SetFailedStatus(Exception exception)
        {
            if (operations.Length == 0)
            {
                return;
            }

            foreach (var operation in operations)
            {
                try
                {
                    operation.SetFailedStatus(exception);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Telemetry error (operation.failed): {ex.Message}");
                }
            }
        }
    }
}

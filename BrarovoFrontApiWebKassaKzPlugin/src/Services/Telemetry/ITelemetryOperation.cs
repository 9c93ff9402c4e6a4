namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;

    /// <summary>
    /// One timed piece of work; the caller reports its outcome and disposes it when done.
    /// </summary>
    internal interface ITelemetryOperation : IDisposable
    {
        void SetSuccessStatus();

        void SetFailedStatus(Exception exception);
    }
}

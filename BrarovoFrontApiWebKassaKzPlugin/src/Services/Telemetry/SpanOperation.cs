/*
 * Adapts an OpenTelemetry span to ITelemetryOperation. Success sets status Ok; failure sets Error
 * with the exception's message and also records the exception when one is given.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System;
    using OpenTelemetry.Trace;

    /// <summary>
    /// Wraps one span: the outcome sets its status, Dispose ends it.
    /// </summary>
    internal sealed class SpanOperation : ITelemetryOperation
    {
        private readonly TelemetrySpan span;

        public SpanOperation(TelemetrySpan span)
        {
            this.span = span;
        }

        public void Dispose()
        {
            span.Dispose();
        }

        public void SetSuccessStatus()
        {
            span.SetStatus(Status.Ok);
        }

        public void SetFailedStatus(Exception exception)
        {
            // A null exception still marks the span as failed, with a null description.
            span.SetStatus(Status.Error.WithDescription(exception?.Message));
            if (exception != null)
            {
                span.RecordException(exception);
            }
        }
    }
}

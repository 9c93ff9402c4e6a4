// Stands in for an OTLP/HTTP collector: one export request as it arrived (body already un-gzipped).
using System.Text;

namespace WebKassaStub;

public sealed record TelemetryItem(string Path, IReadOnlyDictionary<string, string> Headers, int WireBytes, byte[] Body, DateTimeOffset ReceivedAt)
{
    public int ByteCount => Body.Length;
    public bool IsMetrics => Path.EndsWith("/v1/metrics", StringComparison.OrdinalIgnoreCase);
    public bool IsTraces => Path.EndsWith("/v1/traces", StringComparison.OrdinalIgnoreCase);
    public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;

    /// <summary>True when the protobuf bytes hold the UTF-8 text (a metric, span or service name).</summary>
    public bool Contains(string text) => Body.AsSpan().IndexOf(Encoding.UTF8.GetBytes(text)) >= 0;
}

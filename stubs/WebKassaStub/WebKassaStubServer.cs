// Stands in for the WebKassa.kz online fiscal service, with an OTLP/HTTP collector on the same port:
// listener, routing, envelope, persistence and telemetry intake.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebKassaStub;

public sealed partial class WebKassaStubServer : IDisposable
{
    static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true, IncludeFields = true };
    static readonly JsonSerializerOptions WireJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    static readonly (string Method, string Path, Func<WebKassaStubServer, JsonObject, JsonNode> Handle)[] Routes =
    {
        ("POST", "/api/v4/Authorize", (s, q) => s.Authorize(q)),
        ("POST", "/api/v4/Cashboxes", (s, q) => s.Cashboxes(q)),
        ("POST", "/api/v4/check", (s, q) => s.Check(q)),
        ("POST", "/api/v4/MoneyOperation", (s, q) => s.MoneyOperation(q)),
        ("POST", "/api/v4/XReport", (s, q) => s.XReport(q)),
        ("POST", "/api/v4/ZReport", (s, q) => s.ZReport(q)),
        ("POST", "/api/v4/Ticket/PrintFormat", (s, q) => s.PrintFormat(q)),
        ("POST", "/api-portal/v4/cashbox/client-info", (s, q) => s.ClientInfo(q)),
        ("GET", "/api-history/v4/Ticket/GetTicketGroupUrl", (s, q) => s.TicketGroupUrl(q)),
    };

    static readonly string[] PlainHeaders = { "Host", "Content-Type", "Content-Length", "Content-Encoding", "Accept", "User-Agent", "Expect", "Connection", "traceparent" };

    readonly object _sync = new();
    readonly List<TelemetryItem> _telemetry = new();
    readonly StubState _state;
    HttpListener? _listener;

    public WebKassaStubServer(int port, string statePath, StubConfig? config = null)
    {
        Port = port;
        StatePath = Path.GetFullPath(statePath);
        Config = config ?? new StubConfig();
        Config.Normalize();
        _state = File.Exists(StatePath) ? JsonSerializer.Deserialize<StubState>(File.ReadAllText(StatePath), StateJson) ?? new() : new();
    }

    public int Port { get; }
    public string StatePath { get; }
    public StubConfig Config { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public bool IsRunning => _listener?.IsListening == true;
    /// <summary>Answer every WebKassa call on the main port with code 505 and AlternativeDomainNames = the alternative port.</summary>
    public bool Force505 { get; set; }
    /// <summary>Delay before each WebKassa answer (the request is processed first), to show a client timeout.</summary>
    public TimeSpan ResponseDelay { get; set; }
    /// <summary>The service clock (tokens, shifts, cheque times); replace it to age a shift.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    public Action<string>? Log { get; set; } = Console.WriteLine;

    public IReadOnlyList<TelemetryItem> Telemetry { get { lock (_telemetry) return _telemetry.ToArray(); } }
    public bool TelemetryContains(string text) => Telemetry.Any(t => t.Contains(text));
    public void ClearTelemetry() { lock (_telemetry) _telemetry.Clear(); }

    /// <summary>A TCP port on 127.0.0.1 that is free right now.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    public void Start()
    {
        if (_listener != null) return;
        var listener = new HttpListener();
        listener.Prefixes.Add(BaseUrl + "/");
        if (Config.AlternativePort > 0) listener.Prefixes.Add($"http://127.0.0.1:{Config.AlternativePort}/");
        listener.Start();
        _listener = listener;
        _ = Task.Run(() => AcceptLoop(listener));
    }

    public void Stop()
    {
        var listener = Interlocked.Exchange(ref _listener, null);
        if (listener == null) return;
        listener.Close();
        lock (_sync) Save();
    }

    public void Dispose() => Stop();

    async Task AcceptLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    async Task Serve(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            using var buffer = new MemoryStream();
            await req.InputStream.CopyToAsync(buffer);
            var raw = buffer.ToArray();
            var gzip = (req.Headers["Content-Encoding"] ?? "").Contains("gzip", StringComparison.OrdinalIgnoreCase);
            var body = gzip ? Gunzip(raw) : raw;
            var path = req.Url!.AbsolutePath.TrimEnd('/');
            if (path.EndsWith("/v1/metrics", StringComparison.OrdinalIgnoreCase) || path.EndsWith("/v1/traces", StringComparison.OrdinalIgnoreCase))
            {
                Receive(req, path, raw.Length, gzip, body);
                Write(res, 200, "application/x-protobuf", "");
                return;
            }
            var route = Routes.FirstOrDefault(r => path.EndsWith(r.Path, StringComparison.OrdinalIgnoreCase));
            if (route.Handle == null || req.HttpMethod != route.Method) { Write(res, route.Handle == null ? 404 : 405, "text/plain", "no such method"); return; }
            if (string.IsNullOrWhiteSpace(req.Headers["X-API-KEY"]))
            {
                Log?.Invoke($"[webkassa] {req.HttpMethod} {path} -> 401 (no X-API-KEY)");
                Write(res, 401, "text/html", "<html><body><h1>401 Unauthorized</h1></body></html>");
                return;
            }
            JsonObject envelope;
            if (Force505 && Config.AlternativePort > 0 && req.LocalEndPoint.Port == Port)
            {
                res.AddHeader("AlternativeDomainNames", $"http://127.0.0.1:{Config.AlternativePort}");
                envelope = Envelope(null, 505, "Сервис недоступен на этом домене, используйте альтернативный");
            }
            else envelope = Dispatch(route.Handle, req, body);
            var error = envelope["Errors"]!.AsArray().FirstOrDefault();
            Log?.Invoke($"[webkassa] {req.HttpMethod} {path} -> {(error == null ? "ok" : $"{error["Code"]} {error["Text"]}")}");
            if (ResponseDelay > TimeSpan.Zero) await Task.Delay(ResponseDelay);
            Write(res, 200, "application/json; charset=utf-8", envelope.ToJsonString(WireJson));
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException) { }
        catch (Exception e)
        {
            Log?.Invoke($"[webkassa] {req.Url?.AbsolutePath}: {e}");
            try { Write(res, 500, "text/plain", e.Message); } catch (Exception) { }
        }
    }

    JsonObject Dispatch(Func<WebKassaStubServer, JsonObject, JsonNode> handle, HttpListenerRequest req, byte[] body)
    {
        JsonObject? query;
        if (req.HttpMethod == "GET")
            query = new JsonObject(NodeOptions) { ["ExternalLinkId"] = req.QueryString["ExternalLinkId"] };
        else
            try { query = JsonNode.Parse(body, NodeOptions) as JsonObject; }
            catch (JsonException) { query = null; }
        if (query == null) return Envelope(null, 5, "Тело запроса не является JSON-объектом");
        try
        {
            lock (_sync) return Envelope(handle(this, query), 0, null);
        }
        catch (WebKassaError e) { return Envelope(e.Data, e.Code, e.Message); }
    }

    static JsonObject Envelope(JsonNode? data, int code, string? text) => new()
    {
        ["Data"] = data,
        ["Errors"] = code == 0 ? new JsonArray() : new JsonArray(new JsonObject { ["Code"] = code, ["Text"] = text }),
    };

    void Receive(HttpListenerRequest req, string path, int wireBytes, bool gzip, byte[] body)
    {
        var headers = req.Headers.AllKeys.OfType<string>().ToDictionary(k => k, k => req.Headers[k] ?? "", StringComparer.OrdinalIgnoreCase);
        var item = new TelemetryItem(path, headers, wireBytes, body, Clock());
        lock (_telemetry) _telemetry.Add(item);
        var extra = headers.Keys.Except(PlainHeaders, StringComparer.OrdinalIgnoreCase).ToList();
        Log?.Invoke($"[otlp] POST {path} {body.Length} bytes ({wireBytes} on the wire{(gzip ? ", gzip" : "")})"
            + (extra.Count > 0 ? "; headers " + string.Join(", ", extra) : ""));
    }

    static byte[] Gunzip(byte[] raw)
    {
        using var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
        using var output = new MemoryStream();
        gz.CopyTo(output);
        return output.ToArray();
    }

    static void Write(HttpListenerResponse res, int status, string contentType, string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body);
        res.Close();
    }

    void Save()
    {
        var temp = StatePath + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(temp, JsonSerializer.Serialize(_state, StateJson));
        File.Move(temp, StatePath, overwrite: true);
    }

    sealed class WebKassaError(int code, string message, JsonNode? data = null) : Exception(message)
    {
        public int Code { get; } = code;
        public new JsonNode? Data { get; } = data;
    }
}

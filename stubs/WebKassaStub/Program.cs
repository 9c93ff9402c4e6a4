// Stands in for the WebKassa.kz online fiscal service (and an OTLP/HTTP collector): command-line host.
using System.Runtime.InteropServices;

namespace WebKassaStub;

// WebKassaStub [--port 5080] [--state wk-state.json] [--config stub.json] [--login L --password P] [--cashbox ZNK]
//              [--status ReadyToWork] [--offline] [--alt-port N] [--force-505] [--delay-seconds S]
internal static class Program
{
    static int Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var config = Arg("--config") is { } path ? StubConfig.Load(path) : new StubConfig();
        if (Arg("--login") is { } login) config.Logins = new() { new StubLogin { Login = login, Password = Arg("--password") ?? "secret" } };
        if (Arg("--cashbox") is { } znk) config.Cashboxes = new() { new StubCashbox { UniqueNumber = znk } };
        config.Normalize();
        if (Arg("--status") is { } status) config.Cashboxes.ForEach(b => b.Status = status);
        if (args.Contains("--offline")) config.Cashboxes.ForEach(b => b.IsOffline = true);
        config.AlternativePort = int.Parse(Arg("--alt-port") ?? config.AlternativePort.ToString());

        using var server = new WebKassaStubServer(int.Parse(Arg("--port") ?? "5080"), Arg("--state") ?? "wk-state.json", config)
        {
            Force505 = args.Contains("--force-505"),
            ResponseDelay = TimeSpan.FromSeconds(int.Parse(Arg("--delay-seconds") ?? "0")),
        };
        server.Start();
        Console.WriteLine($"WebKassa stand-in on {server.BaseUrl} (OTLP: /v1/metrics, /v1/traces), state {server.StatePath}");
        config.Logins.ForEach(l => Console.WriteLine($"  login {l.Login} / {l.Password}, cash boxes: {(l.Cashboxes.Count == 0 ? "all" : string.Join(", ", l.Cashboxes))}"));
        config.Cashboxes.ForEach(b => Console.WriteLine($"  cash box {b.UniqueNumber}: {b.Status}{(b.IsOffline ? ", offline" : "")}"));
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
        done.Wait();
        server.Stop();
        Console.WriteLine("WebKassa stand-in stopped");
        return 0;
    }
}

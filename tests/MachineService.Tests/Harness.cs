/*
 * Test helper: runs MachineServer on a free loopback port with the backend made as Program makes
 * it (Backends.Create), and talks to it over HTTP and /ws with the token. Tests run one at a time:
 * the stand-in controller and last_job.json are one per process.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CALTENIX.MachineService;
using CentroidAPI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MachineService.Tests;

/// <summary>
/// Owns one server run for one test. The constructor starts MachineServer in the background on a
/// fresh port with a fresh job folder. DisposeAsync cancels the server, waits for it, disposes the
/// backend, resets Cnc12 and removes the folder.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// Sent as the X-CALTENIX-Token header on HTTP requests and on the WebSocket upgrade. Passing
    /// null to Http or Connect sends no header at all.
    /// </summary>
    public const string Token = "test-token";
    /// <summary>
    /// last_job.json sits beside the test binaries. The constructor deletes it, so each test starts
    /// with no last job record.
    /// </summary>
    public static readonly string LastJobPath = Path.Combine(AppContext.BaseDirectory, "last_job.json");
    public readonly ServiceConfig Cfg;
    public readonly IMachineBackend Backend;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _run;
    private readonly HttpClient _http = new();
    /// <summary>
    /// The socket Snap opens on first use and then reuses for every poll; DisposeAsync closes it.
    /// </summary>
    private WsClient? _ws;

    // Server and clients share this process, and the backends block pool threads in places
    // (a pulse's 150 ms, an MDI run), so the pool starts with enough threads for both.
    static Harness() => ThreadPool.SetMinThreads(16, 16);

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port. The listener is stopped at once so the
        // server can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Every test gets these settings: 20 Hz polling, reconnect after 0.5 s, a 300 ms jog deadman
    /// and all permission switches on. Home commands are set for z and x only; JobTests relies on y
    /// having none. Each config gets a new temp job folder.
    /// </summary>
    public static ServiceConfig Config(string backend) => new()
    {
        Backend = backend, Port = FreePort(), Token = Token, PollHz = 20, ReconnectSeconds = 0.5, JogDeadmanMs = 300,
        AllowJog = true, AllowJobControl = true, AllowThcModeChange = true,
        HomeCommands = new() { ["z"] = "M92/Z", ["x"] = "M91/X" }, HomeOrder = "z,x,y", GoToZeroCommand = "G0 X0 Y0",
        JobFolder = Path.Combine(Path.GetTempPath(), "machine-tests-" + Guid.NewGuid().ToString("N")),
        Y2AxisIndex = 4, Io = new() { new IoPoint { Name = "TorchOn", Type = "Output", Number = 1 } },
    };

    public Harness(string backend, Action<ServiceConfig>? edit = null)
    {
        // The last job file is removed and edit runs before Backends.Create, so both the backend
        // and the server see the edited config.
        File.Delete(LastJobPath);
        Cfg = Config(backend);
        edit?.Invoke(Cfg);
        Backend = Backends.Create(Cfg);
        // RunAsync is not awaited here. Its task is kept in _run and awaited after cancellation in
        // DisposeAsync.
        _run = new MachineServer(Cfg, Backend).RunAsync(_cts.Token);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{Cfg.Port}/");
    }

    public async Task<(HttpStatusCode Code, JsonNode Body)> Http(HttpMethod method, string path, object? body = null, string? token = Token)
    {
        using var req = new HttpRequestMessage(method, path);
        if (token != null) req.Headers.Add("X-CALTENIX-Token", token);
        // A string body is sent as it is; Post sends "" when given none. Any other object is
        // serialized to JSON first.
        if (body != null) req.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req);
        // The body is parsed as JSON whatever the status code, so every endpoint tested must
        // answer with JSON.
        return (res.StatusCode, JsonNode.Parse(await res.Content.ReadAsStringAsync())!);
    }

    public async Task<JsonNode> Get(string path) => (await Http(HttpMethod.Get, path)).Body;
    public async Task<JsonNode> Post(string path, object? body = null) => (await Http(HttpMethod.Post, path, body ?? "")).Body;

    public async Task<WsClient> Connect(string? token = Token)
    {
        var ws = new WsClient();
        if (token != null) ws.Socket.Options.SetRequestHeader("X-CALTENIX-Token", token);
        await ws.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Cfg.Port}/ws"), CancellationToken.None);
        return ws;
    }

    /// <summary>The whole snapshot, by get_status.</summary>
    public async Task<JsonNode> Snap() => (await (_ws ??= await Connect()).Req("get_status"))["data"]!;

    /// <summary>Polls the snapshot until it passes, or fails after the time given.</summary>
    public async Task<JsonNode> Until(Func<JsonNode, bool> ok, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            // Each poll is a fresh get_status request over the shared socket, so ok always sees
            // the current snapshot, not a pushed frame.
            var s = await Snap();
            if (ok(s)) return s;
            // The deadline is checked only after ok, so a snapshot that passes late still returns.
            // The exception carries the last snapshot's JSON.
            if (DateTime.UtcNow > end) throw new TimeoutException("snapshot never passed: " + s.ToJsonString());
            // With ms = 300 and a 30 ms pause, the loop gets fewer than ten tries, since each
            // request also takes time.
            await Task.Delay(30);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Order: the client socket is closed, then the server is cancelled and awaited, and only
        // then is the backend disposed.
        if (_ws != null) await _ws.DisposeAsync();
        _cts.Cancel();
        await _run;
        Backend.Dispose();
        // These flags are static and shared by the whole process, which is why test
        // parallelization is turned off.
        Cnc12.EStop = Cnc12.ApiRestricted = Cnc12.Closed = false;
        if (Directory.Exists(Cfg.JobFolder)) Directory.Delete(Cfg.JobFolder, true);
    }
}

/// <summary>
/// A minimal client that sends numbered requests and finds frames by their type field. Replies are
/// not matched by id.
/// </summary>
public sealed class WsClient : IAsyncDisposable
{
    public readonly ClientWebSocket Socket = new();
    private int _id;

    /// <summary>The next frame of the given type; others are passed over.</summary>
    public async Task<JsonNode> Next(string type)
    {
        // One 5 s limit covers the whole wait, including any frames skipped on the way.
        using var cts = new CancellationTokenSource(5000);
        var buf = new byte[64 * 1024];
        while (true)
        {
            var ms = new MemoryStream();
            WebSocketReceiveResult r;
            // Fragments are gathered until EndOfMessage, so a frame larger than the 64 KiB buffer
            // still parses whole.
            do { r = await Socket.ReceiveAsync(buf, cts.Token); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
            if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("closed");
            var frame = JsonNode.Parse(ms.ToArray())!;
            // Frames of any other type, such as pushed status frames, are read and dropped.
            if ((string?)frame["type"] == type) return frame;
        }
    }

    public async Task<JsonNode> Send(string text)
    {
        await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        // The next resp frame is taken as this request's answer without checking its id.
        return await Next("resp");
    }

    public Task<JsonNode> Req(string cmd, object? args = null)
        => Send(JsonSerializer.Serialize(new { type = "req", id = ++_id, cmd, args }));

    public async ValueTask DisposeAsync()
    {
        // Close errors are swallowed so the socket is still disposed when the server has already
        // gone.
        try { await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None); } catch { }
        Socket.Dispose();
    }
}

/*
 * Health, access control, the live status frames and the read commands, on both backends.
 */
using System.Net;
using System.Net.WebSockets;
using CALTENIX.MachineService;

namespace MachineService.Tests;

public class StatusTests
{
    /// <summary>
    /// Runs once per backend, so the expected simulated flag is true only for "sim"; the /health
    /// call passes token null and still expects 200.
    /// </summary>
    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Health_needs_no_token(string backend)
    {
        await using var h = new Harness(backend);
        // Waits for a snapshot that reports connected, so the health body checked below already
        // shows the backend as connected.
        await h.Until(s => (bool)s["connected"]!);
        var (code, b) = await h.Http(HttpMethod.Get, "/health", token: null);
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal("10.0.0", (string?)b["version"]);
        Assert.Equal(4, (int)b["protocol"]!);
        Assert.Equal(backend == "sim", (bool)b["simulated"]!);
        Assert.True((bool)b["connected"]!);
        Assert.True((bool)b["motion"]! && (bool)b["jobControl"]!);
        Assert.Equal(1, (int)b["clients"]!);
        Assert.True((int)b["uptimeSeconds"]! >= 0);
    }

    [Fact]
    public async Task Token_and_upgrade_are_checked()
    {
        await using var h = new Harness("sim");
        // A missing token and a wrong token both get 401 on /status.
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Http(HttpMethod.Get, "/status", token: null)).Code);
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Http(HttpMethod.Get, "/status", token: "wrong")).Code);
        // The next two calls pass no token argument and so use the harness default: a plain GET on
        // /ws without an upgrade gets 400, and an unknown path gets 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Http(HttpMethod.Get, "/ws")).Code);
        Assert.Equal(HttpStatusCode.NotFound, (await h.Http(HttpMethod.Get, "/nowhere")).Code);
        // On the WebSocket route a wrong token makes the handshake fail, which surfaces as a
        // WebSocketException rather than a status code.
        await Assert.ThrowsAsync<WebSocketException>(() => h.Connect("wrong"));
    }

    [Fact]
    public void NetAllow_passes_loopback_and_listed_peers_only()
    {
        var list = new[] { "192.168.1.20" };
        Assert.True(NetAllow.Allowed(IPAddress.Loopback, list));
        // IPv6 loopback passes even with an empty list.
        Assert.True(NetAllow.Allowed(IPAddress.IPv6Loopback, Array.Empty<string>()));
        Assert.True(NetAllow.Allowed(IPAddress.Parse("192.168.1.20"), list));
        // The IPv4-mapped IPv6 form of a listed address is accepted the same as the plain IPv4
        // form.
        Assert.True(NetAllow.Allowed(IPAddress.Parse("::ffff:192.168.1.20"), list));
        Assert.False(NetAllow.Allowed(IPAddress.Parse("192.168.1.21"), list));
        // A null peer is refused.
        Assert.False(NetAllow.Allowed(null, list));
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Ws_sends_hello_then_a_status_frame_every_poll(string backend)
    {
        await using var h = new Harness(backend);
        await using var ws = await h.Connect();
        // The hello frame must arrive before any status frame.
        var hello = await ws.Next("hello");
        var cmds = hello["commands"]!.AsArray().Select(c => (string)c!).ToList();
        // The command list must already be in ordinal order, since sorting it must give the same
        // list.
        Assert.Equal(cmds.OrderBy(c => c, StringComparer.Ordinal), cmds);
        Assert.Contains("set_thc_mode", cmds);
        Assert.Equal("TorchOn", (string?)hello["io"]![0]!["name"]);
        var a = (await ws.Next("status"))["data"]!;
        var b = (await ws.Next("status"))["data"]!;
        // Two consecutive status frames must carry strictly increasing seq values.
        Assert.True((long)b["seq"]! > (long)a["seq"]!);
        Assert.NotNull(b["work"]!["x"]);
        Assert.NotNull(b["thc"]!["mode"]);
        Assert.NotNull(b["jog"]!["mode"]);
        // The io section of a status frame is an object keyed by the names announced in hello,
        // such as TorchOn.
        Assert.True(b["io"]!.AsObject().ContainsKey("TorchOn"));
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Read_commands_answer_from_the_snapshot(string backend)
    {
        await using var h = new Harness(backend);
        // Waits for Idle before connecting, so get_status and /status below both see the same
        // settled state.
        await h.Until(s => (string?)s["state"] == "Idle");
        await using var ws = await h.Connect();
        Assert.True((bool)(await ws.Req("ping"))["data"]!["pong"]!);
        var info = (await ws.Req("get_info"))["data"]!;
        Assert.Equal(backend, (string?)info["backend"]!["backend"]);
        Assert.Equal(20, (int)info["pollHz"]!);
        Assert.True((bool)info["allowJog"]! && (bool)info["allowThcModeChange"]!);
        Assert.Equal("Idle", (string?)(await ws.Req("get_status"))["data"]!["state"]);
        Assert.NotNull((await ws.Req("get_thc"))["data"]!["p523"]);
        Assert.True((bool)(await ws.Req("get_last_job"))["ok"]!);

        // The HTTP /status body uses another shape than the WebSocket data: an upper-case state
        // and snake_case flags.
        var st = await h.Get("/status");
        Assert.Equal("IDLE", (string?)st["state"]);
        Assert.False((bool)st["running"]! || (bool)st["feedhold"]! || (bool)st["estop"]! || (bool)st["thc_active"]!);
        Assert.True((bool)st["interlocks_ok"]!);
        Assert.NotNull(st["x"]);
        Assert.True((bool)(await h.Get("/thc"))["ok"]!);
        Assert.True((await h.Get("/lastjob")).AsObject().ContainsKey("last_job"));
    }

    [Fact]
    public async Task Bad_requests_get_ok_false_with_their_message()
    {
        await using var h = new Harness("sim");
        await using var ws = await h.Connect();
        // Each request here is malformed in a different way, and each is expected to be answered
        // with its own error text.
        Assert.Equal("command 'fly' not available in this service", (string?)(await ws.Req("fly"))["error"]);
        // Send passes raw text, so the checks below cover a JSON array, a wrong type field and
        // unparsable text.
        Assert.Equal("expected a JSON object", (string?)(await ws.Send("[1]"))["error"]);
        Assert.Equal("expected type 'req'", (string?)(await ws.Send("{\"type\":\"x\",\"id\":7}"))["error"]);
        Assert.Equal("invalid JSON", (string?)(await ws.Send("{nope"))["error"]);
    }
}

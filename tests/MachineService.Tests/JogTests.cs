/*
 * Press-and-hold jog and the jog panel keys on both backends.
 */
namespace MachineService.Tests;

public class JogTests
{
    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Held_jog_moves_until_released(string backend)
    {
        await using var h = new Harness(backend);
        await using var ws = await h.Connect();
        double x0 = (double)(await h.Until(s => (string?)s["state"] == "Idle"))["machine"]!["x"]!;
        // A jog press answers with its key: the axis followed by the sign of dir.
        Assert.Equal("x+", (string?)(await ws.Req("jog", new { axis = "x", dir = 1 }))["data"]!["jog"]);
        // Six keep requests 100 ms apart hold the jog well past the 300 ms deadman.
        for (int i = 0; i < 6; i++)
        {
            await Task.Delay(100);
            Assert.True((bool)(await ws.Req("jog", new { axis = "x", dir = 1, action = "keep" }))["ok"]!);
        }
        var held = await h.Snap();
        Assert.Equal("Jogging", (string?)held["state"]);
        Assert.Equal("x+", (string?)held["jog"]!["active"]);
        Assert.True((double)held["machine"]!["x"]! > x0);
        Assert.Equal("released", (string?)(await ws.Req("jog_release"))["data"]!["jog"]);
        var x1 = (double)(await h.Until(s => (string?)s["state"] == "Idle"))["machine"]!["x"]!;
        // The 150 ms wait checks that x does not keep moving after the state returns to Idle.
        await Task.Delay(150);
        Assert.Equal(x1, (double)(await h.Snap())["machine"]!["x"]!);
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Jog_stops_on_deadman_disconnect_and_stop(string backend)
    {
        await using var h = new Harness(backend);
        await h.Until(s => (string?)s["state"] == "Idle");
        // HTTP press with no keepalive: the deadman lets go.
        var press = await h.Post("/jog", new { axis = "y", dir = -1 });
        Assert.Equal("y-", (string?)press["jog"]);
        // deadman_ms echoes the harness's JogDeadmanMs of 300.
        Assert.Equal(300, (int)press["deadman_ms"]!);
        await Task.Delay(300);
        // After waiting out the deadman, the jog must be gone within a further 300 ms.
        await h.Until(s => s["jog"]!["active"] == null, 300);
        // A WebSocket client that closes lets go of its own jog.
        var ws = await h.Connect();
        await ws.Req("jog", new { axis = "z", dir = 1 });
        // Closing the socket, with no release sent, is what ends this jog.
        await ws.DisposeAsync();
        await h.Until(s => s["jog"]!["active"] == null, 250);
        // /jog/stop lets go of any jog.
        await h.Post("/jog", new { axis = "x", dir = 1 });
        Assert.Equal("released", (string?)(await h.Post("/jog/stop"))["msg"]);
        // A poll already under way may still publish the key once.
        await h.Until(s => s["jog"]!["active"] == null, 250);
    }

    [Fact]
    public async Task Bad_jogs_are_refused()
    {
        await using var h = new Harness("sim");
        // Only x, y and z can be jogged.
        Assert.Equal("axis must be x, y or z", (string?)(await h.Post("/jog", new { axis = "a", dir = 1 }))["msg"]);
        Assert.Equal("dir must be 1 or -1", (string?)(await h.Post("/jog", new { axis = "x", dir = 2 }))["msg"]);
        // A dist field asks for a stepped move, which is refused because jogs are press-and-hold.
        Assert.StartsWith("This service jogs press-and-hold", (string?)(await h.Post("/jog", new { axis = "x", dist = 1.0 }))["msg"]);
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Panel_keys_switch_mode_step_and_speed(string backend)
    {
        await using var h = new Harness(backend);
        await using var ws = await h.Connect();
        // Waits until the snapshot carries jog panel state, then keeps the mode and speed it
        // starts from.
        var jog = (await h.Until(s => s["jog"]!["mode"] != null))["jog"]!;
        string mode = (string)jog["mode"]!, speed = (string)jog["speed"]!;
        // inc_cont toggles the mode. The test only checks that the mode changed, not what it
        // became.
        Assert.True((bool)(await ws.Req("jog_panel", new { key = "inc_cont" }))["ok"]!);
        await h.Until(s => (string?)s["jog"]!["mode"] != mode);
        // Keys x10, x100 and x1 each set the increment to their number. 1 comes last, so the
        // increment ends where a different step was set just before.
        foreach (var step in new[] { 10, 100, 1 })
        {
            Assert.True((bool)(await h.Post("/jogpanel", new { key = "x" + step }))["ok"]!);
            await h.Until(s => (int?)s["jog"]!["increment"] == step);
        }
        // fast_slow toggles speed, checked the same way as the mode.
        Assert.True((bool)(await h.Post("/jogpanel", new { key = "fast_slow" }))["ok"]!);
        await h.Until(s => (string?)s["jog"]!["speed"] != speed);
        // An unknown key is refused, and the error quotes the key.
        Assert.Equal("unknown jog panel key 'turbo'", (string?)(await ws.Req("jog_panel", new { key = "turbo" }))["error"]);
    }
}

/*
 * What only the centroid backend does, over the CentroidAPI stand-in: controller facts, THC
 * volts, E-stop and API-restricted refusals, MDI runs, and losing and finding CNC12 again.
 */
using System.Reflection;
using CALTENIX.MachineService;
using CentroidAPI;

namespace MachineService.Tests;

/// <summary>
/// Each test builds its own Harness on the centroid backend. Disposing the Harness clears Cnc12's
/// EStop, ApiRestricted and Closed flags, so a test that sets them leaves nothing behind for the
/// next one.
/// </summary>
public class CentroidTests
{
    [Fact]
    public async Task Connect_reports_controller_facts_and_status()
    {
        await using var h = new Harness("centroid");
        await using var ws = await h.Connect();
        // Until polls until a snapshot says connected, so the checks below read values from CNC12
        // and not from a snapshot taken before the first poll.
        var s = await h.Until(s => (bool)s["connected"]!);
        var info = (await ws.Req("get_info"))["data"]!["backend"]!;
        // Each of the six backend facts must be present as a string. Only their presence is
        // checked, not their values.
        foreach (var key in new[] { "cnc12Version", "cnc12Build", "apiBuild", "machineType", "license", "acornRevision" })
            Assert.NotNull((string?)info[key]);
        // The harness config sets Y2AxisIndex = 4, so y2 is read from that axis; after connecting
        // it must equal y.
        Assert.Equal((double)s["machine"]!["y"]!, (double)s["machine"]!["y2"]!);
        Assert.Equal("WCS1 (G54)", (string?)s["wcs"]);
        Assert.Equal("in", (string?)s["units"]);
        // TorchOn is the single IoPoint the harness config defines (Output number 1), and it must
        // read off while idle.
        Assert.False((bool)s["io"]!["TorchOn"]!);
        Assert.Equal(120.0, (double)s["thc"]!["presetVolts"]!);
    }

    [Fact]
    public async Task Running_job_shows_arc_volts_and_refuses_changes()
    {
        await using var h = new Harness("centroid");
        await using var ws = await h.Connect();
        // 400 identical G1 lines keep the job running long enough for the Running checks that
        // follow.
        await h.Post("/load", new { name = "long.nc", content = string.Join("\n", Enumerable.Repeat("G1 X1", 400)) });
        await h.Post("/start");
        var s = await h.Until(s => (string?)s["state"] == "Running");
        Assert.Equal(120.0, (double)s["thc"]!["arcVolts"]!);
        // While a job runs, WebSocket refusals come back in the response's error field, and HTTP
        // refusals such as /load below come back in msg.
        Assert.Equal("A job is running - change the THC mode when the machine is idle.", (string?)(await ws.Req("set_thc_mode", new { mode = "off" }))["error"]);
        Assert.Equal("A job is running - no jogging.", (string?)(await ws.Req("jog", new { axis = "x", dir = 1 }))["error"]);
        Assert.Equal("A job is running.", (string?)(await h.Post("/load", new { path = Path.Combine(h.Cfg.JobFolder, "long.nc") }))["msg"]);
        // The job is cancelled and the test waits for Idle, so disposal does not happen mid-job.
        await h.Post("/stop");
        await h.Until(s => (string?)s["state"] == "Idle");
    }

    [Fact]
    public async Task EStop_and_restricted_api_refuse_and_release()
    {
        await using var h = new Harness("centroid");
        await using var ws = await h.Connect();
        await h.Until(s => (string?)s["state"] == "Idle");
        // A jog is started first so the test can see that entering E-stop also drops it:
        // jog.active goes null in the same snapshot that shows EStop.
        await ws.Req("jog", new { axis = "x", dir = 1 });
        Cnc12.EStop = true;
        var s = await h.Until(s => (string?)s["state"] == "EStop" && s["jog"]!["active"] == null);
        Assert.Contains("Stop / E-stop active", s["faults"]!.AsArray().Select(f => (string?)f));
        // /status reports interlocks_ok false while the E-stop fault is listed.
        Assert.False((bool)(await h.Get("/status"))["interlocks_ok"]!);
        Assert.Equal("CNC12 is in E-stop.", (string?)(await ws.Req("jog", new { axis = "x", dir = 1 }))["error"]);
        Assert.Equal("CNC12 is in E-stop.", (string?)(await h.Post("/start"))["msg"]);
        Assert.Equal("CNC12 is in E-stop / fault - clear it first.", (string?)(await h.Post("/load", new { name = "a", content = "G0 X1" }))["msg"]);
        // Feed hold is still accepted in E-stop, unlike start, jog and load above.
        Assert.True((bool)(await h.Post("/hold"))["ok"]!);

        Cnc12.EStop = false;
        // Clearing E-stop and restricting the API together: the state returns to Idle, yet jog and
        // part zero are still refused with the restricted message. The restriction is therefore
        // reported apart from the machine state.
        Cnc12.ApiRestricted = true;
        await h.Until(s => (string?)s["state"] == "Idle");
        const string restricted = "CNC12 has the API restricted right now (a CNC12 dialog or menu is open?).";
        Assert.Equal(restricted, (string?)(await ws.Req("jog", new { axis = "x", dir = 1 }))["error"]);
        Assert.Equal(restricted, (string?)(await h.Post("/setzero", new { axis = "x" }))["msg"]);
    }

    [Fact]
    public async Task Mdi_skips_comments_and_runs_one_command_at_a_time()
    {
        // The go-to-zero command holds only a parenthesised comment line and a semicolon comment
        // line, so nothing is left to send once comments are skipped.
        await using var h = new Harness("centroid", c => c.GoToZeroCommand = "(nothing here)\n; nor here");
        await h.Until(s => (bool)s["connected"]!);
        Assert.Equal("Nothing to run.", (string?)(await h.Post("/gotozero"))["msg"]);
        Assert.Equal("HOME X running: M91/X", (string?)(await h.Post("/home", new { axis = "x" }))["msg"]);
        // The X home started just before is still running its MDI line, so the Z home is refused.
        // Only one MDI command runs at a time.
        Assert.Equal("Still running the previous command.", (string?)(await h.Post("/home", new { axis = "z" }))["msg"]);
    }

    [Fact]
    public async Task A_pipe_held_by_a_read_keeps_commands_off_it()
    {
        await using var h = new Harness("centroid");
        await h.Until(s => (bool)s["connected"]!);
        // Stands for a pipe call that takes long: the pipe's lock is held from another thread.
        var pipeLock = typeof(CentroidBackend).GetField("_pipeLock", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(h.Backend)!;
        // Hold returns only after the lock is taken, because got is set inside the lock. Any
        // request sent afterwards finds the pipe busy. The returned task ends when the sleep is
        // over and the lock is let go.
        Task Hold(int ms)
        {
            using var got = new ManualResetEventSlim();
            var t = Task.Run(() => { lock (pipeLock) { got.Set(); Thread.Sleep(ms); } });
            got.Wait();
            return t;
        }

        var held = Hold(1500);
        // Two homes are sent together while the pipe is held. Exactly one is refused as still
        // running, so the second is turned away before the first has reached the pipe.
        var homes = await Task.WhenAll(h.Post("/home", new { axis = "x" }), h.Post("/home", new { axis = "z" }));
        Assert.Equal(1, homes.Count(r => (string?)r["msg"] == "Still running the previous command."));
        await held;

        held = Hold(2500);
        // With the lock held for 2.5 s, /setzero needs the pipe and answers with the busy message
        // instead of a result.
        Assert.Equal("CNC12 is busy - try again.", (string?)(await h.Post("/setzero", new { axis = "x" }))["msg"]);
        await held;
    }

    [Fact]
    public async Task Lost_cnc12_gives_disconnected_snapshots_then_reconnects()
    {
        await using var h = new Harness("centroid");
        await using var ws = await h.Connect();
        await h.Until(s => (bool)s["connected"]!);
        // Setting Closed breaks the pipe. The first snapshot error names the broken position read,
        // and later snapshots say CNC12 is not reachable.
        Cnc12.Closed = true;
        await h.Until(s => (string?)s["error"] == "CNC12 pipe broken while reading machine position (CNC12 closed?)");
        var s = await h.Until(s => ((string?)s["error"])?.StartsWith("CNC12 not reachable") == true);
        Assert.Equal("Disconnected", (string?)s["state"]);
        // The same loss shows as Disconnected in the snapshot but as OFFLINE on /status.
        Assert.Equal("OFFLINE", (string?)(await h.Get("/status"))["state"]);
        Assert.Equal("Not connected to CNC12.", (string?)(await h.Post("/setzero", new { axis = "x" }))["msg"]);
        Assert.Equal("Not connected to CNC12.", (string?)(await ws.Req("jog_panel", new { key = "x1" }))["error"]);
        Cnc12.Closed = false;
        // The wait is one ReconnectSeconds interval plus 500 ms. With the harness's 0.5 s that is
        // 1000 ms, enough for the backend to find CNC12 again.
        await h.Until(s => (bool)s["connected"]!, (int)(h.Cfg.ReconnectSeconds * 1000) + 500);
    }
}

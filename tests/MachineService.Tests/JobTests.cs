/*
 * Job control on both backends: load, cycle start / feed hold / cycle cancel, home,
 * part zero, go to zero, feed override, and the last job record; and the permission switches.
 */
using System.Text.Json.Nodes;

namespace MachineService.Tests;

public class JobTests
{
    /// <summary>
    /// Makes n feed moves with X stepping by 0.1. For example, Lines(3) gives "G1 X0.1 Y1 F50", "G1
    /// X0.2 Y1 F50" and "G1 X0.3 Y1 F50" on separate lines.
    /// </summary>
    private static string Lines(int n) => string.Join("\n", Enumerable.Range(1, n).Select(i => $"G1 X{i * 0.1:0.0} Y1 F50"));

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Load_saves_content_into_the_job_folder(string backend)
    {
        await using var h = new Harness(backend);
        // A name with no extension is saved as part.nc in the configured job folder.
        var up = await h.Post("/load", new { name = "part", content = "G0 X1" });
        // On failure, the server's msg is shown as the assertion message.
        Assert.True((bool)up["ok"]!, (string?)up["msg"]);
        string saved = Path.Combine(h.Cfg.JobFolder, "part.nc");
        Assert.Equal(saved, (string?)up["data"]!["path"]);
        Assert.Equal("G0 X1", File.ReadAllText(saved));
        // The snapshot's jobFile holds the full path, hence the comparison against GetFullPath.
        await h.Until(s => (string?)s["jobFile"] == Path.GetFullPath(saved));

        var byPath = await h.Post("/load", new { path = saved });
        // Both backends word the path load in terms of CNC12, sim included.
        Assert.Equal("Loaded part.nc in CNC12.", (string?)byPath["msg"]);
        Assert.Equal("File not found on the CNC12 PC: /no/such.nc", (string?)(await h.Post("/load", new { path = "/no/such.nc" }))["msg"]);
        // With no body, Post sends an empty string, which counts as no file.
        Assert.Equal("No file given.", (string?)(await h.Post("/load"))["msg"]);
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Start_hold_resume_and_cancel(string backend)
    {
        await using var h = new Harness(backend);
        await h.Post("/load", new { name = "long.nc", content = Lines(400) });
        Assert.Equal("CYCLE START sent.", (string?)(await h.Post("/start"))["msg"]);
        // Waits for Running with a line number, then for that line to advance, so the hold below
        // lands mid-job.
        int line = (int)(await h.Until(s => (string?)s["state"] == "Running" && s["jobLine"] != null))["jobLine"]!;
        await h.Until(s => (int?)s["jobLine"] > line);
        Assert.Equal("FEED HOLD sent.", (string?)(await h.Post("/hold"))["msg"]);
        await h.Until(s => (string?)s["state"] == "FeedHold");
        Assert.True((bool)(await h.Get("/status"))["feedhold"]!);
        // A second cycle start while in feed hold resumes the job.
        await h.Post("/start");
        await h.Until(s => (string?)s["state"] == "Running");
        Assert.Equal("CYCLE CANCEL sent.", (string?)(await h.Post("/stop"))["msg"]);
        await h.Until(s => (string?)s["state"] == "Idle");
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Switches_off_refuse_with_their_messages(string backend)
    {
        // All three switches are turned off through the edit hook before the backend is created.
        await using var h = new Harness(backend, c => c.AllowJog = c.AllowJobControl = c.AllowThcModeChange = false);
        await using var ws = await h.Connect();
        await h.Until(s => (string?)s["state"] == "Idle");
        Assert.Equal("Jogging is turned off in t360machine.json (allowJog).", (string?)(await ws.Req("jog", new { axis = "x", dir = 1 }))["error"]);
        Assert.Equal("THC mode changes are turned off in t360machine.json (allowThcModeChange).", (string?)(await h.Post("/thc", new { mode = "off" }))["msg"]);
        Assert.Equal("Job control is turned off in t360machine.json (allowJobControl).", (string?)(await h.Post("/start"))["msg"]);
        // Hold and stop are still accepted with job control off. Only start is gated by
        // allowJobControl.
        Assert.True((bool)(await h.Post("/hold"))["ok"]!);
        Assert.True((bool)(await h.Post("/stop"))["ok"]!);
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Home_runs_the_configured_commands(string backend)
    {
        await using var h = new Harness(backend);
        await h.Until(s => (string?)s["state"] == "Idle");
        await h.Post("/jog", new { axis = "x", dir = 1 });
        // X is jogged away from 0 first, so the home below has to move it back.
        await h.Until(s => (double)s["machine"]!["x"]! != 0);
        await h.Post("/jog/stop");
        Assert.Equal("HOME X running: M91/X", (string?)(await h.Post("/home", new { axis = "x" }))["msg"]);
        await h.Until(s => (double)s["machine"]!["x"]! == 0);
        await Task.Delay(700);   // the centroid backend waits out each MDI line
        var all = await h.Post("/home");
        // With no axis given, homing follows HomeOrder z, x, y. Y has no command, so it is skipped
        // and named in the message.
        Assert.Equal("HOME Z > X > Y running: M92/Z, M91/X (no command set for Y - skipped)", (string?)all["msg"]);
        var none = await h.Post("/home", new { axis = "y" });
        Assert.StartsWith("No HOME Y command set.", (string?)none["msg"]);
        // The refusal also quotes the homeCommands setting, so the user knows where to add one.
        Assert.Contains("\"homeCommands\"", (string?)none["msg"]);
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Part_zero_and_go_to_zero(string backend)
    {
        await using var h = new Harness(backend);
        await h.Until(s => (string?)s["state"] == "Idle");
        // xy sets work X and Y to 0 at the current spot in the active WCS.
        Assert.Equal("Part zero set: XY = 0 here (active WCS).", (string?)(await h.Post("/setzero", new { axis = "xy" }))["msg"]);
        await h.Until(s => (double)s["work"]!["x"]! == 0 && (double)s["work"]!["y"]! == 0);
        // Axis names must match exactly; "yx" is not one of them.
        Assert.Equal("axis must be x, y, z, xy or xyz", (string?)(await h.Post("/setzero", new { axis = "yx" }))["msg"]);

        // Y is jogged first so work y is positive before /gotozero runs the configured G0 X0 Y0.
        await h.Post("/jog", new { axis = "y", dir = 1 });
        await h.Until(s => (double)s["work"]!["y"]! > 0);
        await h.Post("/jog/stop");
        Assert.Equal("Moving: G0 X0 Y0", (string?)(await h.Post("/gotozero"))["msg"]);
        // A 1e-9 margin allows for floating rounding in the work coordinates.
        await h.Until(s => Math.Abs((double)s["work"]!["y"]!) < 1e-9 && Math.Abs((double)s["work"]!["x"]!) < 1e-9);
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Feed_override_is_set_within_0_to_200(string backend)
    {
        await using var h = new Harness(backend);
        await h.Until(s => (string?)s["state"] == "Idle");
        Assert.Equal(150, (int)(await h.Post("/override", new { percent = 150 }))["data"]!["percent"]!);
        // 250 is clamped to 200. The reply's percent is the value applied, not the value asked
        // for.
        Assert.Equal(200, (int)(await h.Post("/override", new { percent = 250 }))["data"]!["percent"]!);
        Assert.Equal(100, (int)(await h.Post("/override", new { percent = 100 }))["data"]!["percent"]!);
        // The last value set, 100, must also reach the snapshot.
        await h.Until(s => (int?)s["feedOverridePct"] == 100);
    }

    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task A_finished_job_leaves_its_last_job_record(string backend)
    {
        await using var h = new Harness(backend);
        await using var ws = await h.Connect();
        await h.Post("/load", new { name = "short.nc", content = "G0 X1 Y2\nG1 X3 Y4 Z0.5 F80\nG1 X5 Y6" });
        await h.Post("/start");
        // Waiting for Running before Idle makes sure the job really ran, rather than passing on
        // the idle state seen before start.
        await h.Until(s => (string?)s["state"] == "Running");
        await h.Until(s => (string?)s["state"] == "Idle");
        var rec = (await ws.Req("get_last_job"))["data"]!;
        Assert.Equal(Path.GetFullPath(Path.Combine(h.Cfg.JobFolder, "short.nc")), (string?)rec["file"]);
        Assert.Equal("Idle", (string?)rec["state"]);
        Assert.Equal(3, (int)rec["line"]!);
        Assert.Equal(5.0, (double)rec["x"]!, 6);
        Assert.Equal(6.0, (double)rec["y"]!, 6);
        Assert.Equal(0.5, (double)rec["z"]!, 6);
        // Only the sim backend leaves torchOn true in the record.
        Assert.Equal(backend == "sim", (bool)rec["torchOn"]!);
        Assert.NotNull(rec["endedUtc"]);
        // The same record must appear in four places: get_last_job, /lastjob, a status frame's
        // lastJob and the file on disk. They are compared as JSON text, so field order must match
        // too.
        Assert.Equal(rec.ToJsonString(), (await h.Get("/lastjob"))["last_job"]!.ToJsonString());
        Assert.Equal(rec.ToJsonString(), (await ws.Next("status"))["data"]!["lastJob"]!.ToJsonString());
        Assert.Equal(rec.ToJsonString(), JsonNode.Parse(File.ReadAllText(Harness.LastJobPath))!.ToJsonString());
    }
}

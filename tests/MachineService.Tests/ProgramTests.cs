/*
 * The program's own jobs, run as its users run it: the built MachineService as a process (the API
 * dump, a second copy, startup failures, the last job across a restart, and a clean stop on Ctrl+C).
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CALTENIX.MachineService;

namespace MachineService.Tests;

public class ProgramTests
{
    /// <summary>
    /// Runs the built MachineService.dll under dotnet as its own process. Stdout and stderr go into
    /// one buffer under a lock, since their events can fire at the same time.
    /// </summary>
    private sealed class Service : IDisposable
    {
        public readonly Process Proc;
        private readonly StringBuilder _out = new();
        /// <summary>
        /// Output copies the buffer under the same lock that the event handlers use.
        /// </summary>
        public string Output { get { lock (_out) return _out.ToString(); } }

        public Service(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MachineService.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            Proc = new Process { StartInfo = psi };
            Proc.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            Proc.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            Proc.Start();
            Proc.BeginOutputReadLine();
            Proc.BeginErrorReadLine();
        }

        public int Exit()
        {
            // Waits up to 20 s and fails with the output so far. The untimed WaitForExit then lets
            // the redirected streams finish, so Output and ExitCode are complete.
            Assert.True(Proc.WaitForExit(20000), Output);
            Proc.WaitForExit();
            return Proc.ExitCode;
        }

        public void WaitFor(string text)
        {
            // Polls every 50 ms, up to 300 times (about 15 s).
            for (int i = 0; i < 300 && !Output.Contains(text); i++) Thread.Sleep(50);
            Assert.Contains(text, Output);
        }

        /// <summary>
        /// A process still running is killed, so a failed test leaves none behind.
        /// </summary>
        public void Dispose() { if (!Proc.HasExited) Proc.Kill(); Proc.Dispose(); }
    }

    /// <summary>
    /// Writes the harness's sim config, with its own free port, to a temp file in the service's
    /// JSON form. Only the deadman can be changed.
    /// </summary>
    private static (string Path, ServiceConfig Cfg) ConfigFile(int jogDeadmanMs = 300)
    {
        var cfg = Harness.Config("sim");
        cfg.JogDeadmanMs = jogDeadmanMs;
        string path = System.IO.Path.GetTempFileName();
        File.WriteAllText(path, JsonSerializer.Serialize(cfg, ServiceConfig.Json));
        return (path, cfg);
    }

    private static HttpClient Client(ServiceConfig cfg)
    {
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{cfg.Port}/") };
        http.DefaultRequestHeaders.Add("X-CALTENIX-Token", cfg.Token);
        return http;
    }

    [Fact]
    public void Dump_api_outlines_an_assembly()
    {
        // --dump-api prints an outline of the given assembly and exits 0.
        using var ok = new Service("--dump-api", Path.Combine(AppContext.BaseDirectory, "CentroidAPI.dll"));
        Assert.Equal(0, ok.Exit());
        Assert.Contains("# Assembly: CentroidAPI", ok.Output);
        Assert.Contains("# target: .NETCoreApp", ok.Output);
        Assert.Contains("class CentroidAPI.CNCPipe", ok.Output);
        Assert.Contains("    TIMED_OUT = 2", ok.Output);
        Assert.Contains("GetFeedrate(ref double out feed)", ok.Output);

        using var missing = new Service("--dump-api", "/no/such.dll");
        // Exit code 2 means the file does not exist; 3 below is for a file that is not a .NET
        // assembly.
        Assert.Equal(2, missing.Exit());
        Assert.Contains("Not found: /no/such.dll", missing.Output);
        using var notNet = new Service("--dump-api", Path.Combine(AppContext.BaseDirectory, "t360machine.json"));
        Assert.Equal(3, notNet.Exit());
    }

    [Fact]
    public async Task Second_copy_warns_and_leaves_the_first_running()
    {
        var (path, cfg) = ConfigFile();
        // " SIM " with spaces and capitals is accepted; /health later reports it as sim.
        using var first = new Service("--config", path, "--backend", " SIM ");
        first.WaitFor("Listening on");
        using var second = new Service("--config", path);
        // The second copy on the same config warns and exits 0 rather than failing.
        Assert.Equal(0, second.Exit());
        Assert.Contains("already running on this PC", second.Output);
        // --dump-api still runs while another copy is serving.
        using var dump = new Service("--dump-api", Path.Combine(AppContext.BaseDirectory, "CentroidAPI.dll"));
        Assert.Equal(0, dump.Exit());
        // The first copy still answers after the second has exited.
        var health = await Client(cfg).GetFromJsonAsync<JsonObject>("health");
        Assert.Equal("sim", (string?)health!["backend"]);
    }

    [Fact]
    public void Bad_settings_and_backend_end_with_exit_1()
    {
        using var missing = new Service("--config", "/no/such.json");
        // A missing config file, malformed JSON and an unknown backend each end with exit code 1.
        Assert.Equal(1, missing.Exit());
        Assert.Contains("Config error: ", missing.Output);
        string bad = Path.GetTempFileName();
        File.WriteAllText(bad, "{ \"port\": ");
        using var malformed = new Service("--config", bad);
        Assert.Equal(1, malformed.Exit());
        Assert.Contains("Config error: ", malformed.Output);
        using var nope = new Service("--config", ConfigFile().Path, "--backend", "nope");
        Assert.Equal(1, nope.Exit());
        Assert.Contains("Unknown backend 'nope' (use sim or centroid)", nope.Output);
    }

    [Fact]
    public async Task A_job_left_running_is_served_as_disconnected_after_a_restart()
    {
        File.WriteAllText(Harness.LastJobPath, "{\"file\":\"C:\\\\jobs\\\\part.nc\",\"state\":\"Running\",\"line\":42}");
        var (path, cfg) = ConfigFile();
        using var svc = new Service("--config", path);
        svc.WaitFor("Listening on");
        var rec = (await Client(cfg).GetFromJsonAsync<JsonObject>("lastjob"))!["last_job"]!;
        Assert.Equal("Disconnected", (string?)rec["state"]);
        Assert.Equal(42, (int)rec["line"]!);
        Assert.NotNull(rec["endedUtc"]);
        File.Delete(Harness.LastJobPath);
    }

    [Fact]
    public async Task Ctrl_c_releases_the_jog_and_stops_cleanly()
    {
        // A 60 s deadman means only shutdown can release this jog within the test.
        var (path, cfg) = ConfigFile(jogDeadmanMs: 60000);
        using var svc = new Service("--config", path);
        svc.WaitFor("Backend 'sim' connected.");
        var jog = await Client(cfg).PostAsJsonAsync("jog", new { axis = "x", dir = 1 });
        Assert.Equal("x+", (string?)(await jog.Content.ReadFromJsonAsync<JsonObject>())!["jog"]);
        // SIGINT is sent through the kill command, as Ctrl+C would send it.
        Process.Start("kill", ["-INT", svc.Proc.Id.ToString()])!.WaitForExit();
        Assert.Equal(0, svc.Exit());
        Assert.Contains("Stopping...", svc.Output);
        // Shutdown logs that the jog was stopped because the service was stopping, then that the
        // server stopped, and the process exits 0.
        Assert.Contains("Jog x+ stopped: service stopping", svc.Output);
        Assert.Contains("Server stopped.", svc.Output);
    }
}

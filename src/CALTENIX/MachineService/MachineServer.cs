/*
 * Runs a local HTTP and WebSocket server that shares the controller's live state and accepts a
 * small set of machine commands. A single poll loop reads the backend at a fixed rate, publishes
 * the result as the shared snapshot `_last`, and pushes it to every open WebSocket client; read
 * requests are answered from that snapshot rather than by calling the backend again. Requests pass
 * an address allow check, then a shared token, before reaching either the JSON request/response
 * protocol on /ws or the plain HTTP paths. Jogging is press-and-hold: a separate deadman loop
 * releases any jog whose keepalives stop arriving. The poll loop also follows each running job and
 * writes where it ended to a file next to the executable, which is read back on the next start.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CALTENIX.MachineService;

/// <summary>
/// The local server: an HTTP + WebSocket listener, on this PC only or on the network when LAN access is on.
/// A poller keeps a snapshot of the machine at PollHz so clients see the machine and the live THC mode/arc
/// volts. Read commands are served straight from the snapshot.
/// </summary>
public sealed class MachineServer
{
    /// <summary>Service version, reported in /health and get_info.</summary>
    public const string Version = "10.0.0";

    /// <summary>Protocol version. Add features additively and bump this.</summary>
    public const int ProtocolVersion = 4;

    /// <summary>Commands this service implements. Anything else is rejected at the protocol level.</summary>
    private static readonly HashSet<string> Commands = new()
    {
        "ping",
        "get_info",
        "get_status",
        "get_thc",
        "set_thc_mode",
        "get_last_job",
        "jog",                  // {axis:"x"|"y"|"z", dir:1|-1, action?:"press"|"release"|"keep"}
        "jog_release",          // stop any jog
        "jog_panel",            // {key:"exec"|"job_start"|...} - runs a front-panel key on the CNC12
    };

    /// <summary>HTTP paths for job control. These are surfaces that can MOVE the machine, so they're
    /// refused (except hold and stop) when "allowJobControl" is off in t360machine.json.</summary>
    private static readonly HashSet<string> JobPaths = new()
    {
        "/load", "/start", "/hold", "/stop", "/home", "/setzero", "/gotozero", "/override",
    };

    /// <summary>
    /// Settings from the config file, read throughout for ports, rates, permissions and the
    /// commands to run.
    /// </summary>
    private readonly ServiceConfig _cfg;
    /// <summary>
    /// Every machine read and write goes through this backend. The calls made while holding
    /// `_jogLock` are `JogPress` and, after a refused press, `JogReleaseAll`.
    /// </summary>
    private readonly IMachineBackend _backend;
    /// <summary>
    /// Open WebSocket clients keyed by id. The poll loop iterates this to push status while
    /// handlers add and remove entries, which is why it is a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<int, Client> _clients = new();
    /// <summary>
    /// Latest snapshot. The poll loop replaces the whole object each tick and request handlers read
    /// it without a lock; `volatile` makes each reader see the most recent reference.
    /// </summary>
    private volatile MachineSnapshot _last;
    /// <summary>
    /// Fixed at construction and used only to compute `uptimeSeconds` in /health.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Incremented with `Interlocked` before use, so the first WebSocket client gets id 1 and id 0
    /// stays free to mean a jog started over HTTP.
    /// </summary>
    private int _nextClientId;

    // ---- jog deadman ---------------------------------------------------------------------------------
    // The jog is press-and-hold. The client re-sends the jog as a keepalive while the button is down.
    // If no keepalive arrives inside JogDeadmanMs the jog is released: browser crash, lost radio, hung
    // socket, frozen client - they all look the same from here.
    private readonly object _jogLock = new();
    /// <summary>
    /// Also read without the lock by the poll loop, the client cleanup and the response builders.
    /// Those reads are only used to decide whether to release or what to report.
    /// </summary>
    private string? _jogKey;          // "x+" / "y-" / ... or null
    /// <summary>
    /// Refreshed on every press or keepalive. The deadman loop compares it against
    /// `Stopwatch.GetTimestamp()`, so wall-clock changes do not affect the timeout.
    /// </summary>
    private long _jogKeepTicks;       // Stopwatch ticks of the last keepalive
    /// <summary>
    /// When a WebSocket client disconnects, its jog is released only if this matches that client's
    /// id.
    /// </summary>
    private int _jogOwner;            // client id that pressed it (0 = HTTP)

    // ---- last job ------------------------------------------------------------------------------------
    // Where a job stopped is only knowable by watching the machine while the program runs, then
    // persisting the answer so it survives this service.
    private LastJob? _lastJob;
    /// <summary>
    /// Smallest program stack depth seen in the current job. It is reset to int.MaxValue whenever a
    /// new job record starts, so the first sample always sets it.
    /// </summary>
    private int _lastJobMinStack = int.MaxValue;
    /// <summary>
    /// Kept beside the executable, so the record follows the install folder rather than the working
    /// directory.
    /// </summary>
    private readonly string _lastJobPath = Path.Combine(AppContext.BaseDirectory, "last_job.json");

    /// <summary>
    /// Only stores state and loads the saved job record. Listening and polling begin in RunAsync.
    /// </summary>
    public MachineServer(ServiceConfig cfg, IMachineBackend backend)
    {
        _cfg = cfg;
        _backend = backend;
        // Until the first poll finishes, clients see a disconnected snapshot with the reason
        // "starting" instead of a null.
        _last = MachineSnapshot.Disconnected(backend.Name, backend.Simulated, "starting");
        // A missing, unreadable or malformed record file only produces a warning. The service then
        // starts with no last job.
        try
        {
            if (File.Exists(_lastJobPath))
            {
                // Deserialize can return null, for example when the file holds the JSON literal
                // null, and that leaves no record.
                _lastJob = JsonSerializer.Deserialize<LastJob>(File.ReadAllText(_lastJobPath), ServiceConfig.Json);
                // a record still marked Running from before the restart is a job we lost track of
                if (_lastJob is { State: "Running" })
                {
                    // A job record saved while running is marked as disconnected. That way the
                    // next job that runs is treated as a new record.
                    _lastJob.State = "Disconnected";
                    // Keeps an end time that is already set, and fills in the load time only if
                    // none was saved.
                    _lastJob.EndedUtc ??= DateTime.UtcNow;
                }
            }
        }
        catch (Exception e) { Log.Warn($"Could not read {_lastJobPath}: {e.Message}"); }
    }

    // ---------------------------------------------------------------------------------------------
    //  Run
    // ---------------------------------------------------------------------------------------------
    public async Task RunAsync(CancellationToken ct)
    {
        // May be replaced by a second listener in either catch below. `ownedListener` then
        // disposes whichever one finally started.
        var listener = new HttpListener();
        // LAN access switches between one wildcard prefix and two loopback prefixes; the fallbacks
        // below listen on the localhost prefix only.
        if (_cfg.LanAccess)
        {
            // http://+: is a wildcard - needs the one-time `netsh http add urlacl` the installer does
            listener.Prefixes.Add($"http://+:{_cfg.Port}/");
        }
        else
        {
            // Both loopback spellings are registered, so clients using either host name reach the
            // same listener.
            listener.Prefixes.Add($"http://localhost:{_cfg.Port}/");
            listener.Prefixes.Add($"http://127.0.0.1:{_cfg.Port}/");
        }
        // The `when` filter sends a LAN failure to the first handler. The second handler only
        // catches failures in loopback mode. A failure inside either fallback is not caught here
        // and ends RunAsync.
        try
        {
            // Start registers the prefixes. This is where a missing URL reservation or lack of
            // rights shows up as an HttpListenerException.
            listener.Start();
        }
        catch (HttpListenerException e) when (_cfg.LanAccess)
        {
            // No URL reservation / not elevated: fall back to this PC rather than refusing to start.
            Log.Error($"Could not listen on the network (port {_cfg.Port}): {e.Message}. Run " +
                      "setup_lan_access.bat once as administrator (or start the service as administrator). " +
                      "Falling back to this PC only.");
            // A listener that failed to start cannot be reused with new prefixes, so it is closed
            // and a new one is built.
            try { listener.Close(); } catch { }
            // Falls back to localhost only. From here on, only this PC can connect, whatever LAN
            // access says.
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{_cfg.Port}/");
            // If this also throws, the exception leaves RunAsync.
            listener.Start();
        }
        catch (HttpListenerException e)
        {
            // 127.0.0.1 prefix needs a reservation on some Windows setups - "localhost" usually still works
            Log.Warn($"Could not listen on 127.0.0.1 ({e.Message}); using localhost only - set PlasmaCAM's bridge Host to localhost.");
            try { listener.Close(); } catch { }
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{_cfg.Port}/");
            // A failure here is also not caught and stops the service.
            listener.Start();
        }
        // Declared after the fallbacks so that the listener actually in use is the one disposed
        // when RunAsync returns.
        using var ownedListener = listener;
        // One startup line records the prefixes and every permission that decides what clients may
        // do, such as "jog on, deadman 300 ms" or "HOME not set".
        Log.Info($"Listening on {string.Join(" + ", listener.Prefixes)}  " +
                 $"(backend={_backend.Name}, {_cfg.PollHz} Hz; {(_cfg.LanAccess ? "network: " + (_cfg.LanAllow.Count > 0 ? string.Join(", ", _cfg.LanAllow) : "NO lanAllow entries") : "this PC only")}; " +
                 $"THC mode {(_cfg.AllowThcModeChange ? "settable" : "read-only")}; jog {(_cfg.AllowJog ? $"on, deadman {_cfg.JogDeadmanMs} ms" : "off")}; " +
                 $"job control {(_cfg.AllowJobControl ? "on" : "off")}; HOME {(_cfg.HomeCommands.Count > 0 ? string.Join(" ", _cfg.HomeCommands.Select(k => $"{k.Key}={k.Value}")) : "not set")})");

        // The poller and deadman loop run as their own tasks and share the token. The accept loop
        // below waits for neither until shutdown.
        var pollTask = Task.Run(() => PollLoopAsync(ct), ct);
        // The deadman loop wakes every 25 ms, so a released jog can outlast JogDeadmanMs by up to
        // about 25 ms plus one backend call.
        var jogTask = Task.Run(() => DeadmanLoopAsync(ct), ct);

        // GetContextAsync does not take the token. Stopping the listener on cancellation makes the
        // pending accept throw, and the filter below turns that into a clean exit.
        using var stopReg = ct.Register(() => { try { listener.Stop(); } catch { } });
        // Each accepted request is handed off at once, so a long WebSocket session never blocks
        // new connections.
        while (!ct.IsCancellationRequested)
        {
            // Holds the accepted request until it is handed to its own task.
            HttpListenerContext ctx;
            // Waits for the next request. This is the point where stopping the listener on
            // cancellation breaks the loop.
            try { ctx = await listener.GetContextAsync(); }
            catch when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { Log.Warn($"Accept failed: {e.Message}"); continue; }
            // Fire-and-forget: HandleAsync catches its own exceptions, so none go unobserved here.
            _ = Task.Run(() => HandleAsync(ctx, ct), ct);
        }

        // Let go of the machine: the user expects it to stop, not to coast on the last jog pulse.
        JogRelease("service stopping");

        // Closes are sent one client at a time, each bounded by the two-second timeout in
        // CloseAsync.
        foreach (var c in _clients.Values) await c.CloseAsync("service stopping");

        // The loops exit on cancellation by breaking out, but Task.Run was given the same token,
        // so the await can still throw OperationCanceledException.
        try { await pollTask; } catch (OperationCanceledException) { }
        // Waiting for the deadman loop to finish is what makes the next release the last word on
        // jogging.
        try { await jogTask; } catch (OperationCanceledException) { }
        // The poll loop could have set nothing new, but a handler still running may have pressed a
        // jog after the first release. This second call covers that window.
        JogRelease("service stopped");          // final safety net, after the deadman loop has stopped
        Log.Info("Server stopped.");
    }

    /// <summary>
    /// The single machine poller, paced to PollHz.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        // One poll period. For example, PollHz 20 gives 50 ms. A PollHz of 0 would make this
        // infinite, and FromSeconds would throw.
        var period = TimeSpan.FromSeconds(1.0 / _cfg.PollHz);
        // MinValue makes the first pass try to connect at once.
        var lastAttempt = DateTime.MinValue;
        // Remembers the previous tick's connection state, so a lost backend is logged once per
        // drop and not on every tick.
        bool wasConnected = false;
        // Written inside the connect task and read there on the next attempt, so the same failure
        // text is logged only once until it changes.
        string? lastErr = null;
        // At most one connect attempt runs at a time; a new one starts only after this task
        // completes.
        Task? connecting = null;

        while (!ct.IsCancellationRequested)
        {
            // The tick start time is used for both the reconnect interval and the pacing at the
            // end.
            var iter = DateTime.UtcNow;

            // Connect on a worker task so a slow or failing handshake never stalls the poll;
            // retried every ReconnectSeconds while the backend is down.
            if (!_backend.IsConnected && (connecting is null || connecting.IsCompleted)
                && (iter - lastAttempt).TotalSeconds >= _cfg.ReconnectSeconds)
            {
                // Stamped when the attempt starts, not when it ends, so a slow handshake still
                // counts toward ReconnectSeconds.
                lastAttempt = iter;
                // Runs on the thread pool. The loop keeps reading and publishing disconnected
                // snapshots while it runs.
                connecting = Task.Run(() =>
                {
                    // Connects and logs on success. On failure, logs the reason only when it
                    // differs from the last one logged.
                    if (_backend.TryConnect())
                    { Log.Info($"Backend '{_backend.Name}' connected."); }
                    else if (_backend.LastError != lastErr)
                    { lastErr = _backend.LastError; Log.Warn($"Backend not connected: {lastErr}"); }
                });
            }

            // Either the backend's reading or, if Read throws, a disconnected snapshot carrying
            // the exception message.
            MachineSnapshot snap;
            // Reading goes on even while disconnected; the backend's snapshot reports that state
            // itself.
            try { snap = _backend.Read(); }
            catch (Exception e) { snap = MachineSnapshot.Disconnected(_backend.Name, _backend.Simulated, e.Message); }

            // Logs only on a connected-to-disconnected change; reconnects are logged by the
            // connect task instead.
            if (wasConnected && !snap.Connected)
            {
                Log.Warn($"Backend lost: {snap.Error}");
            }
            // Set for the next tick's comparison.
            wasConnected = snap.Connected;

            // The machine can stop jogging on its own: E-stop, a hard fault, or Centroid leaving Idle.
            // Release so the keepalive loop doesn't keep tapping the axis into whatever just happened.
            if (_jogKey is not null && (!snap.Connected || snap.State is "Running" or "FeedHold" or "EStop" or "Alarm"))
            {
                // JogRelease also calls the backend release even though the key is cleared under
                // the lock.
                JogRelease($"machine {snap.State}");
            }

            // Updates `_lastJob` before it is attached, so a job that just started or just ended
            // shows in this same snapshot.
            TrackLastJob(snap);     // before the publish, so the snapshot carries the current record
            // The snapshot and get_last_job share the same LastJob object, so later changes to
            // that record show through both.
            snap.LastJob = _lastJob;
            // Publishing is one reference swap. Readers see either the whole previous snapshot or
            // the whole new one.
            _last = snap;

            // With no clients, the status frame is not serialized at all.
            if (!_clients.IsEmpty)
            {
                // Serialized once per tick, and the same string goes to every client.
                var push = JsonSerializer.Serialize(new { type = "status", data = snap }, ServiceConfig.Json);
                // TrySendStatus never waits. A client whose previous send has not finished simply
                // misses this frame.
                foreach (var c in _clients.Values) c.TrySendStatus(push);
            }

            // Subtracts the tick's own work from the period. For example, with a 50 ms period and
            // a 12 ms read, it waits 38 ms; a read longer than the period starts the next tick at
            // once.
            var remaining = period - (DateTime.UtcNow - iter);
            if (remaining > TimeSpan.Zero)
            {
                // Cancellation during the wait ends the loop without throwing.
                try { await Task.Delay(remaining, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Enforces the jog keepalive.</summary>
    private async Task DeadmanLoopAsync(CancellationToken ct)
    {
        // Checks the current jog against the timeout every 25 ms until cancelled.
        while (!ct.IsCancellationRequested)
        {
            // This fixed 25 ms tick sets how precisely the deadman fires.
            try { await Task.Delay(25, ct); } catch (OperationCanceledException) { break; }
            string? key; long ticks;
            // Key and timestamp are copied together under the lock, so a keepalive landing between
            // the two reads cannot pair a new key with an old time.
            lock (_jogLock) { key = _jogKey; ticks = _jogKeepTicks; }
            // Nothing is held, so there is nothing to time.
            if (key is null) continue;
            // Converts Stopwatch ticks to milliseconds. For example, 3,000,000 ticks at a
            // frequency of 10,000,000 per second gives 300 ms.
            var heldMs = (Stopwatch.GetTimestamp() - ticks) * 1000.0 / Stopwatch.Frequency;
            // A strict greater-than, so a keepalive arriving exactly at the limit still counts.
            if (heldMs > _cfg.JogDeadmanMs)
            {
                // The key may already have changed since the snapshot above, and JogRelease clears
                // whatever is current. A keepalive that lands just before this call is released
                // along with it.
                JogRelease($"no keepalive for {heldMs:0} ms");
            }
        }
    }

    // ---------------------------------------------------------------------------------------------
    //  Jog
    // ---------------------------------------------------------------------------------------------
    /// <summary>
    /// Press an axis jog. Returns null on success, else a human-readable refusal.
    /// Calling this again for the SAME axis/direction is a keepalive and is the normal, frequent path.
    /// </summary>
    private string? JogHold(string axis, int dir, int owner)
    {
        // Null, padding and case are normalised, so " X " is accepted as "x".
        axis = (axis ?? "").Trim().ToLowerInvariant();
        // Any other axis is refused before the config or the machine is checked.
        if (axis is not ("x" or "y" or "z")) return "axis must be x, y or z";
        // Only a unit sign is accepted; a magnitude such as 2 or 0 is refused.
        if (dir != 1 && dir != -1) return "dir must be 1 or -1";

        // Never jog unless the config file on this PC allows it.
        if (!_cfg.AllowJog) return "Jogging is turned off in t360machine.json (allowJog).";

        // Reads the published snapshot, so the check can be up to one poll period old. The poll
        // loop releases a jog if the state changes after the press.
        var s = _last.State;
        // Refuses while a job is running or in feed hold.
        if (s is "Running" or "FeedHold") return "A job is running - no jogging.";
        // Refuses while in E-stop.
        if (_last.State == "EStop") return "CNC12 is in E-stop.";

        // The key joins the axis and direction, for example "y" with dir -1 gives "y-". An equal
        // key on the next call is what makes it a keepalive.
        string key = axis + (dir > 0 ? '+' : '-');
        // Press and bookkeeping happen under one lock, so a release cannot clear the key between
        // the backend press and setting `_jogKey`.
        lock (_jogLock)
        {
            // The press is sent again on every keepalive, not just the first one; the backend
            // decides how to treat a repeat.
            string? rej = _backend.JogPress(axis[0], dir);
            if (rej is not null)
            {
                // A refused press also stops and forgets any earlier jog, so no axis keeps moving
                // untracked by the deadman and fault releases.
                if (_jogKey is not null) JogRelease(rej);
                return rej;
            }
            // Logs only when the direction or axis changes, so keepalives do not flood the log.
            if (_jogKey != key) Log.Info($"Jog {key} pressed");
            _jogKey = key;
            // A keepalive from a different client or from HTTP takes over ownership. The
            // disconnect release then follows the latest sender.
            _jogOwner = owner;
            // The deadman timer restarts from here on every accepted press or keepalive.
            _jogKeepTicks = Stopwatch.GetTimestamp();
            return null;
        }
    }

    /// <summary>Release whatever is jogging. Safe (no-op) when nothing is.</summary>
    private void JogRelease(string why)
    {
        // The key held before clearing, used only for the log line.
        string? was;
        // Only the bookkeeping is under the lock; the backend call happens outside it.
        lock (_jogLock) { was = _jogKey; _jogKey = null; }
        // Releases even when nothing is tracked, so a backend that still thinks something is held
        // is told to stop.
        _backend.JogReleaseAll();       // always, with or without a tracked key - belt and braces
        // A user's own release is not logged. Timeouts, faults, disconnects and command-triggered
        // releases are.
        if (was is not null && why != "released") Log.Info($"Jog {was} stopped: {why}");
    }

    /// <summary>Press-and-hold command: {axis, dir: 1|-1[, action]}. `dir` is the sign along that axis.</summary>
    private (bool Ok, string Detail) JogCommand(JsonObject? body, int owner)
    {
        // Missing action means press; "keep" and any other unknown word also fall through to a
        // press.
        string action = ((string?)body?["action"] ?? "press").Trim().ToLowerInvariant();
        if (action is "release" or "stop")
        {
            // A release never fails here and returns the fixed detail "released".
            JogRelease("released");
            return (true, "released");
        }

        // Refuse the old distance-jog shape instead of guessing.
        if (body?["dist"] is not null && body["dir"] is null)
            return (false, "This service jogs press-and-hold: send {axis, dir: 1|-1, action: press|keep|release}.");

        // A dir that isn't a number stays 0 and is refused by JogHold.
        int dir = 0;
        // A value that cannot be converted to int throws and is swallowed, leaving 0.
        try { dir = (int?)body?["dir"] ?? 0; } catch { }

        // Owner 0 marks an HTTP jog; WebSocket calls pass their client id.
        var err = JogHold((string?)body?["axis"] ?? "", dir, owner);
        // On success the detail is the current key, such as "x+". It is read after the lock is
        // released.
        return err is null ? (true, _jogKey!) : (false, err);
    }

    /// <summary>Track a job while the machine is running one, and freeze where it stopped.</summary>
    private void TrackLastJob(MachineSnapshot s)
    {
        // A disconnected machine never counts as running; a job in feed hold still does.
        bool running = s.Connected && s.State is "Running" or "FeedHold";
        // Compares extensions in lower case, so "PART.NC" counts as a job.
        var ext = Path.GetExtension(s.JobFile ?? "").ToLowerInvariant();
        // A run with no file, or with another extension, is treated like idle; an open record is
        // then closed below.
        if (ext is not (".nc" or ".cnc" or ".tap" or ".ngc" or ".txt" or ".mpf" or ".gcode"))
            running = false;                        // only a G-code file counts as the user's job

        // Read into a local so the new-record branch can swap it and the code below updates the
        // same object.
        var prev = _lastJob;
        // While a job runs, the record is updated in place on every tick.
        if (running)
        {
            // A new record starts when none exists, the last one has ended, or the file changed
            // mid-run (compared case-insensitively). A null on either side counts as no change.
            if (prev is null || prev.State != "Running" ||
                (s.JobFile is not null && prev.File is not null && !string.Equals(prev.File, s.JobFile, StringComparison.OrdinalIgnoreCase)))
            {
                // Start time is when this service first saw the job, not when the controller began
                // it.
                prev = new LastJob { File = s.JobFile, StartedUtc = DateTime.UtcNow, State = "Running" };
                // Resets the depth so lines from the new job are not filtered by the old job's
                // minimum.
                _lastJobMinStack = int.MaxValue;
                // Stored at once, so the snapshot published this tick carries the new record.
                _lastJob = prev;
                // Logged once per new record.
                Log.Info($"Job started: {s.JobFile}");
            }
            // Fills in the file if the record began while the snapshot had none.
            prev.File ??= s.JobFile;
            // Outermost program wins: only the line at the shallowest stack depth seen is kept.
            if (s.JobLine is { } line)
            {
                // A missing depth counts as 0, the outermost level.
                var stack = s.JobStack ?? 0;
                // Lowers the minimum when a shallower level appears. For example, samples at depth
                // 1 then 0 first record depth-1 lines, then only depth-0 lines.
                if (stack < _lastJobMinStack) _lastJobMinStack = stack;
                // Deeper subprogram lines are ignored once the shallower level has been seen, so
                // Line stays in the outer program.
                if (stack == _lastJobMinStack) prev.Line = line;
            }
            // Position is updated only when both X and Y are known, so a tick without a reading
            // keeps the last good position. Z is copied as it stands, null or not.
            if (s.Work.X is { } wx && s.Work.Y is { } wy)
            { prev.X = wx; prev.Y = wy; prev.Z = s.Work.Z; }
            // Torch state comes from the "TorchOn" I/O entry. A missing entry reads as off.
            prev.TorchOn = s.Io.TryGetValue("TorchOn", out var t) && t == true;
        }
        else if (prev is not null && prev.State == "Running")
        {
            // A job that ended because the connection dropped is recorded as "Disconnected", not
            // as the controller's last state.
            prev.State = s.Connected ? s.State : "Disconnected";
            prev.EndedUtc = DateTime.UtcNow;
            // Faults and messages are copied into new lists, so later snapshots do not change the
            // saved record.
            prev.Faults = s.Faults.ToList();
            // Messages are copied at the same moment as the faults.
            prev.Messages = s.Messages.ToList();
            // Logged once when the job ends.
            Log.Info($"Job ended ({prev.State}) at line {prev.Line}, X{prev.X:0.####} Y{prev.Y:0.####}: {prev.File}");
            // Written only when a job ends, not on every tick. A failed write is only logged, and
            // the record in memory stays.
            try { File.WriteAllText(_lastJobPath, JsonSerializer.Serialize(prev, ServiceConfig.Json)); }
            catch (Exception e) { Log.Warn($"Could not save {_lastJobPath}: {e.Message}"); }
        }
    }

    // ---------------------------------------------------------------------------------------------
    //  HTTP + WebSocket entry point
    // ---------------------------------------------------------------------------------------------
    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // A request with no URL is treated as "/". This path is also used in log lines.
        var path = ctx.Request.Url?.AbsolutePath ?? "/";
        // Every request goes through the same order: allow check, /health, plain HTTP, then the
        // token-checked WebSocket.
        try
        {
            // Name the PC that was refused, so fixing a "not allowed" failure does not need guesswork.
            var peer = ctx.Request.RemoteEndPoint?.Address;
            // With LAN access off, an empty allow list is passed; whether a peer is let through is
            // decided by NetAllow.
            if (!NetAllow.Allowed(peer, _cfg.LanAccess ? _cfg.LanAllow : Array.Empty<string>()))
            {
                // The refused address and path are logged.
                Log.Warn($"Refused {peer} {path}: not in lanAllow");
                // A refused caller gets a 403 whose body names its own address, in the same field
                // shape as /status.
                await WriteJson(ctx.Response, 403, new
                {
                    ok = false,
                    connected = false,
                    state = "NOT ALLOWED",
                    msg = $"This PC ({peer}) isn't in lanAllow in t360machine.json on the CNC12 PC.",
                });
                // Stops after the refusal.
                return;
            }

            if (path == "/health")
            {
                // Deliberately NOT token-gated: this is exactly the check PlasmaCAM runs to tell "service
                // missing" from "wrong token" when the bridge won't connect.
                await WriteJson(ctx.Response, 200, new
                {
                    service = "ValtaRen",
                    version = Version,
                    protocol = ProtocolVersion,
                    backend = _backend.Name,
                    simulated = _backend.Simulated,
                    connected = _last.Connected,
                    readOnly = false,
                    motion = _cfg.AllowJog,
                    writes = new[] { "thc_mode", "jog", "job" },
                    jobControl = _cfg.AllowJobControl,
                    clients = _clients.Count,
                    uptimeSeconds = (int)(DateTime.UtcNow - _startedUtc).TotalSeconds,
                });
                // Done after writing the health body.
                return;
            }

            // Every path other than /ws goes to the plain HTTP handler, which checks the token
            // itself.
            if (path != "/ws")
            {
                // The plain HTTP handler does its own token check and routing.
                await HandleHttpAsync(ctx, path);
                return;
            }
            // A plain GET to /ws is answered with a 400.
            if (!ctx.Request.IsWebSocketRequest)
            {
                // Sent before any token check.
                await WriteJson(ctx.Response, 400, new { error = "websocket required" });
                return;
            }

            // The header wins; the query string is a second place for clients that cannot set
            // headers on a WebSocket upgrade.
            var token = ctx.Request.Headers["X-CALTENIX-Token"] ?? ctx.Request.QueryString["token"];
            // Checked before the upgrade, so a wrong token gets a normal 401 and no socket is
            // opened.
            if (!TokenOk(token))
            {
                // The refused endpoint is logged.
                Log.Warn($"Rejected client {ctx.Request.RemoteEndPoint}: bad token");
                // Sent as a normal HTTP response.
                await WriteJson(ctx.Response, 401, new { error = "bad token" });
                return;
            }

            // No subprotocol is negotiated.
            var ws = await ctx.AcceptWebSocketAsync(null);
            // Ids come from the shared counter, so concurrent upgrades never get the same id.
            var client = new Client(Interlocked.Increment(ref _nextClientId), ws.WebSocket);
            // Registered before the hello is sent, so status pushes can begin during the greeting.
            _clients[client.Id] = client;
            // Logs the new total count of clients.
            Log.Info($"Client {client.Id} connected ({_clients.Count} total)");

            // The finally below runs however the session ends: close frame, error or cancellation.
            try
            {
                // The first frame always lists the accepted command names in sorted order. A
                // client can use it to learn what the service supports before sending requests.
                await client.SendAsync(JsonSerializer.Serialize(new
                {
                    type = "hello",
                    service = "ValtaRen",
                    version = Version,
                    protocol = ProtocolVersion,
                    backend = _backend.Name,
                    simulated = _backend.Simulated,
                    readOnly = false,
                    motion = _cfg.AllowJog,
                    commands = Commands.OrderBy(x => x).ToArray(),
                    io = _cfg.Io,
                }, ServiceConfig.Json));
                // Returns when the client closes, the socket stops being open, or the token is
                // cancelled.
                await ReceiveLoopAsync(client, ct);
            }
            finally
            {
                // Removed first, so the poll loop stops pushing to a socket that is closing.
                _clients.TryRemove(client.Id, out _);
                // Only this client's own jog is released; a jog since taken over by another client
                // or by HTTP keeps going.
                if (_jogKey is not null && _jogOwner == client.Id) JogRelease($"client {client.Id} disconnected");
                // A close is attempted only if the socket is still open or half-closed.
                await client.CloseAsync("bye");
                // Disposed after the close, so the socket's resources end with the session.
                client.Socket.Dispose();
                // Logs the remaining count.
                Log.Info($"Client {client.Id} disconnected ({_clients.Count} total)");
            }
        }
        catch (Exception e) when (e is WebSocketException or HttpListenerException or ObjectDisposedException) { }
        catch (Exception e) { Log.Error($"Handler error on {path}: {e}"); }
    }

    /// <summary>
    /// Collects frames into whole messages and answers each text message in arrival order. One slow
    /// request therefore delays the next one from the same client.
    /// </summary>
    private async Task ReceiveLoopAsync(Client client, CancellationToken ct)
    {
        // One 16 KB receive buffer is reused for every frame.
        var buf = new byte[16 * 1024];
        // Accumulates fragments until EndOfMessage and is cleared after each message, so its
        // capacity is reused.
        var msg = new MemoryStream();
        // Stops when the socket leaves the open state or on cancellation.
        while (client.Socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // A reset connection throws here. HandleAsync treats a WebSocketException as a normal
            // end.
            var result = await client.Socket.ReceiveAsync(buf, ct);
            // A close from the client ends the loop, and the finally in HandleAsync sends the
            // reply close.
            if (result.MessageType == WebSocketMessageType.Close) break;
            // Fragments are appended as they arrive.
            msg.Write(buf, 0, result.Count);
            // The size check runs after appending, so it fires once the total passes 256 KB. With
            // full 16 KB frames that is after the 17th read, at 278,528 bytes.
            if (msg.Length > 256 * 1024) { await client.CloseAsync("message too large"); break; }
            // Waits for the remaining fragments of a split message.
            if (!result.EndOfMessage) continue;

            // GetBuffer avoids a copy; only the first Length bytes are valid, which is why the
            // count is given.
            var text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
            // Cleared before the type check, so a binary message is read in full and then dropped.
            msg.SetLength(0);
            // Binary messages get no reply.
            if (result.MessageType != WebSocketMessageType.Text) continue;

            // HandleRequest always returns a string, so every text message gets exactly one reply.
            string? reply = HandleRequest(text, client.Id);
            // Replies share the client's send lock with status pushes, so frames never interleave.
            if (reply is not null) await client.SendAsync(reply);
        }
    }

    /// <summary>
    /// Turns one JSON request into one JSON response, including when the request is malformed.
    /// </summary>
    private string HandleRequest(string text, int clientId)
    {
        // Stays null until the request parses, so early errors are answered with a null id.
        JsonNode? id = null;        // echoed back so PlasmaCAM can match responses to requests
        try
        {
            // Valid JSON that is not an object, such as an array or a number, is refused.
            if (JsonNode.Parse(text) is not JsonObject req)
                return Resp(id, ok: false, error: "expected a JSON object");
            // Cloned because a JsonNode can have only one parent, and the id is re-parented into
            // the response object.
            id = req["id"]?.DeepClone();
            // Anything other than "req" is refused with the id echoed back.
            if ((string?)req["type"] != "req")
                return Resp(id, ok: false, error: "expected type 'req'");

            // Missing cmd becomes an empty string and is refused by the lookup below.
            string cmd = (string?)req["cmd"] ?? "";
            // Only names listed in the command set are dispatched. The hello frame sends this same
            // list.
            if (!Commands.Contains(cmd))
                return Resp(id, ok: false, error: $"command '{cmd}' not available in this service");

            // Each command maps to one response.
            return cmd switch
            {
                "ping" => Resp(id, ok: true, data: new { pong = true, timeUtc = DateTime.UtcNow }),
                "get_status" => Resp(id, ok: true, data: _last),
                "get_thc" => Resp(id, ok: true, data: _last.Thc),
                "set_thc_mode" => SetThc(id, (string?)req["args"]?["mode"]),
                "get_last_job" => Resp(id, ok: true, data: _lastJob),
                "jog" => JogResp(id, JogCommand(req["args"] as JsonObject, clientId)),
                "jog_release" => JogResp(id, JogCommand(new JsonObject { ["action"] = "release" }, clientId)),
                "jog_panel" => JogPanelResp(id, (string?)req["args"]?["key"]),
                "get_info" => Resp(id, ok: true, data: new
                {
                    service = "ValtaRen",
                    version = Version,
                    protocol = ProtocolVersion,
                    readOnly = false,
                    motion = _cfg.AllowJog,
                    allowThcModeChange = _cfg.AllowThcModeChange,
                    pollHz = _cfg.PollHz,
                    allowJog = _cfg.AllowJog,
                    jogDeadmanMs = _cfg.JogDeadmanMs,
                    backend = _backend.Info(),
                    connected = _last.Connected,
                    lastError = _backend.LastError,
                    io = _cfg.Io,
                    owner = "Owned by Example Works LLC, Designed by J. Doe",
                }),
                _ => Resp(id, ok: false, error: "unhandled"),
            };
        }
        catch (JsonException) { return Resp(id, ok: false, error: "invalid JSON"); }
        catch (Exception e) { Log.Error($"Request error: {e}"); return Resp(id, ok: false, error: "internal error"); }
    }

    /// <summary>
    /// A successful jog reply carries the key, such as "x+", or "released".
    /// </summary>
    private static string JogResp(JsonNode? id, (bool Ok, string Detail) r) =>
        r.Ok ? Resp(id, ok: true, data: new { jog = r.Detail }) : Resp(id, ok: false, error: r.Detail);

    /// <summary>
    /// Wraps the backend panel-key call in a response.
    /// </summary>
    private string JogPanelResp(JsonNode? id, string? key)
    {
        // Key text is normalised before the backend sees it, while the success reply echoes the
        // key as sent.
        var problem = _backend.JogPanelKey((key ?? "").Trim().ToLowerInvariant());
        // Success echoes the key; any refusal text from the backend becomes the error.
        return problem is null ? Resp(id, ok: true, data: new { key }) : Resp(id, ok: false, error: problem);
    }

    /// <summary>
    /// Sets the torch height mode for the WebSocket protocol.
    /// </summary>
    private string SetThc(JsonNode? id, string? mode)
    {
        // Normalised the same way as the plain HTTP /thc path, so both accept " Auto ".
        mode = (mode ?? "").Trim().ToLowerInvariant();
        // Only modes listed in ThcStatus.Modes reach the backend.
        if (!ThcStatus.Modes.Contains(mode))
        {
            // The error lists the valid modes.
            return Resp(id, ok: false, error: $"mode must be one of: {string.Join(", ", ThcStatus.Modes)}");
        }
        // `code` is the value the backend reports for the mode, returned as `p523` next to the
        // mode.
        var problem = _backend.SetThcMode(mode, out var code);
        // Sends `code` only on success; otherwise the backend's message is the error.
        return problem is null
            ? Resp(id, ok: true, data: new { mode, p523 = code })
            : Resp(id, ok: false, error: problem);
    }

    // ---------------------------------------------------------------------------------------------
    //  Plain HTTP (power users / quick testing without a WebSocket)
    //
    //  POST /thc  {"mode":"auto"}                 set THC mode
    //  POST /jog        {axis,dir:1|-1[,action]}  press-and-hold jog; action "keep" is the keepalive
    //  POST /jog/stop   {}                        release any jog
    //  GET  /lastjob                              where the last job stopped, frozen for later
    // ---------------------------------------------------------------------------------------------
    private async Task HandleHttpAsync(HttpListenerContext ctx, string path)
    {
        // The plain HTTP surface needs the same token as the WebSocket.
        var token = ctx.Request.Headers["X-CALTENIX-Token"] ?? ctx.Request.QueryString["token"];
        // Everything after /health needs the token; unknown paths are only reported as 404 once it
        // passes.
        if (!TokenOk(token))
        {
            // Logs the rejected path and endpoint.
            Log.Warn($"Rejected HTTP {path} from {ctx.Request.RemoteEndPoint}: bad token");
            // Returns 401 with the same state/message fields as /status.
            await WriteJson(ctx.Response, 401, new { ok = false, connected = false, state = "BAD TOKEN", msg = "bad token" });
            return;
        }

        // Upper-cased so "post" and "POST" match the same routes.
        string method = ctx.Request.HttpMethod.ToUpperInvariant();

        // Served from the snapshot, reshaped for the bridge client.
        if (path == "/status" && method == "GET")
        {
            // No backend call is made.
            await WriteJson(ctx.Response, 200, BridgeStatus(_last));
            return;
        }
        // Returns the THC part of the snapshot.
        if (path == "/thc" && method == "GET")
        {
            // Wrapped with ok = true.
            await WriteJson(ctx.Response, 200, new { ok = true, thc = _last.Thc });
            return;
        }
        // Sets the THC mode from a JSON body.
        if (path == "/thc" && method == "POST")
        {
            // Stays null when the body is empty, not JSON, or not an object; the mode check then
            // turns that into a 400.
            string? mode = null;
            // Only a JsonException is caught. A stream error goes up to HandleAsync.
            try
            {
                // Reads the body as UTF-8.
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                // Reads the whole body.
                var body = await reader.ReadToEndAsync();
                // A body that is not an object leaves mode null.
                if (JsonNode.Parse(body) is JsonObject jo)
                    mode = (string?)jo["mode"];
            }
            catch (JsonException) { }

            // Normalised like the WebSocket path.
            mode = (mode ?? "").Trim().ToLowerInvariant();
            // Same check against ThcStatus.Modes.
            if (!ThcStatus.Modes.Contains(mode))
            {
                // 400 lists the valid modes.
                await WriteJson(ctx.Response, 400, new { ok = false, msg = $"mode must be one of: {string.Join(", ", ThcStatus.Modes)}" });
                return;
            }
            // Only a valid mode reaches the backend.
            var problem = _backend.SetThcMode(mode, out var code);
            // A backend refusal is still HTTP 200, with ok = false; callers must check the body
            // rather than the status code.
            await WriteJson(ctx.Response, 200, problem is null
                ? new { ok = true, mode, p523 = code, msg = $"THC mode set to {mode} (P523 = {code})" }
                : (object)new { ok = false, mode, msg = problem });
            // Done after writing the reply.
            return;
        }
        // Returns the same record object the snapshot carries.
        if (path == "/lastjob" && method == "GET")
        {
            // Null before any job has been seen.
            await WriteJson(ctx.Response, 200, new { ok = true, last_job = _lastJob });
            return;
        }

        // jog / jog_panel: press-and-hold. "keep" is the client's keepalive; anything else is a press.
        if (path is "/jog" or "/jogpanel" && method == "POST")
        {
            // Stays null for an empty or malformed body; JogCommand then reads the action as
            // "press" and JogHold refuses the empty axis.
            JsonObject? body = null;
            // Only parse errors are caught here.
            try
            {
                // Reads the body as UTF-8.
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                // Parses the body; a result that is not an object becomes null.
                body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject;
            }
            catch (JsonException) { }
            // Splits into the axis jog and the panel key.
            if (path == "/jog")
            {
                // Owner 0 marks the jog as HTTP. Client disconnects never release it; only the
                // deadman or an explicit release does.
                var (ok, detail) = JogCommand(body, 0);
                // Reports the key held after the call and the deadman timeout. A client keeping
                // the jog alive must send "keep" more often than this.
                await WriteJson(ctx.Response, 200, new { ok, msg = detail, jog = _jogKey, deadman_ms = _cfg.JogDeadmanMs });
            }
            else
            {
                // Missing key becomes an empty string and is passed to the backend.
                var key = ((string?)body?["key"] ?? "").Trim().ToLowerInvariant();
                // The backend decides what an empty or unknown key means.
                var problem = _backend.JogPanelKey(key);
                // Success text is the normalised key plus "pressed".
                await WriteJson(ctx.Response, 200, new { ok = problem is null, msg = problem ?? $"{key} pressed" });
            }
            // Done after writing the reply.
            return;
        }
        // Releases whatever is held, whoever pressed it.
        if (path == "/jog/stop" && method == "POST")
        {
            // Same release path as the WebSocket "release" action.
            JogRelease("released");
            // Always reports success.
            await WriteJson(ctx.Response, 200, new { ok = true, msg = "released" });
            return;
        }

        // /load /start /hold /stop /home /setzero /gotozero /override - the only surface with a lever
        // on the machine. See JobCommand.
        if (JobPaths.Contains(path) && method == "POST")
        {
            // Holds the parsed body, or null after a parse failure.
            JsonObject? body = null;
            // Only a JsonException is caught.
            try
            {
                // Reads the body as UTF-8.
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                // Reads the whole body.
                var txt = await reader.ReadToEndAsync();
                // A blank body becomes an empty object, so commands with defaults, such as /home,
                // work with no body.
                body = string.IsNullOrWhiteSpace(txt) ? new JsonObject() : JsonNode.Parse(txt) as JsonObject;
            }
            catch (JsonException) { }
            // A malformed body or a non-object also becomes an empty object, so JobCommand never
            // gets null.
            var (ok, detail, info) = JobCommand(path, body ?? new JsonObject());
            // Always HTTP 200; success and failure are in `ok` and `msg`.
            await WriteJson(ctx.Response, 200, new { ok, msg = detail, data = info });
            return;
        }

        // Unknown paths, and known paths with the wrong method, get a 404.
        await WriteJson(ctx.Response, 404, new { ok = false, msg = "not found" });
    }

    /// <summary>
    /// Job control: load a G-code file, and Cycle Start / Feed Hold / Cycle Cancel on the running
    /// program, plus homing, part zero, go to zero and feed override. These can MOVE the machine, so
    /// they're refused unless allowJobControl is on.
    /// </summary>
    private (bool Ok, string Detail, object? Info) JobCommand(string path, JsonObject b)
    {
        // hold and stop only bring the machine to rest, so they stay available
        if (!_cfg.AllowJobControl && path is not ("/hold" or "/stop"))
            return (false, "Job control is turned off in t360machine.json (allowJobControl).", null);

        // Each path maps to one backend action and one reply text.
        switch (path)
        {
            // Loads a file already on this PC, or saves sent text into the job folder first and
            // loads that.
            case "/load":
            {
                // A path is used as given unless `content` is also present, which replaces it.
                string file = ((string?)b["path"] ?? "").Trim();
                // Uploaded content wins over any path in the same body.
                if ((string?)b["content"] is { } content)
                {
                    // PlasmaCAM's Load G-Code dialog reads the file on ITS PC - it usually can't see
                    // ours. Accept the file as text and put it where this PC can see it.
                    var name = Path.GetFileName(((string?)b["name"] ?? "job.nc").Trim());
                    // Each character not allowed in a file name becomes "_".
                    foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                    // Files with no extension get ".nc", which is also one of the extensions
                    // TrackLastJob counts as a job.
                    if (string.IsNullOrWhiteSpace(Path.GetExtension(name))) name += ".nc";
                    // Creating the folder and writing the file share one catch.
                    try
                    {
                        // Creates the job folder if it is missing.
                        Directory.CreateDirectory(_cfg.JobFolder);
                        // The name is joined to the job folder.
                        file = Path.Combine(_cfg.JobFolder, name);
                        // Overwrites an earlier upload with the same name.
                        File.WriteAllText(file, content);
                    }
                    catch (Exception e)
                    {
                        // Nothing is loaded after a failed save.
                        return (false, $"Couldn't save the job on the CNC12 PC: {e.Message}", null);
                    }
                }
                // Reached when there is neither a path nor content.
                if (string.IsNullOrEmpty(file)) return (false, "No file given.", null);
                // The backend reports any failure to load the file as text.
                var err = _backend.JobLoad(file);
                return err is null
                    ? (true, $"Loaded {Path.GetFileName(file)} in CNC12.", new { path = file })
                    : (false, err, null);
            }

            // Starts the loaded program.
            case "/start":
                // Checks the published snapshot, so an E-stop newer than the last poll is not seen
                // here.
                if (_last.State == "EStop") return (false, "CNC12 is in E-stop.", null);
                // Any jog is released before the program starts, so the two never run together.
                JogRelease("cycle start");
                // CYCLE START is sent to the backend.
                return Outcome(_backend.JobStart(), "CYCLE START sent.");

            // Feed hold is allowed even with job control off.
            case "/hold":
                // No jog release here; JogHold already refuses while in feed hold.
                return Outcome(_backend.JobHold(), "FEED HOLD sent.");

            // Cycle cancel is allowed even with job control off.
            case "/stop":
                // Releases any jog together with cancelling the cycle.
                JogRelease("stop");
                // CYCLE CANCEL is sent to the backend.
                return Outcome(_backend.JobStop(), "CYCLE CANCEL sent.");

            // Runs the configured homing MDI for one axis or all of them.
            case "/home":
            {
                // Homing runs configured MDI commands: which limit switch each axis homes to depends on
                // the machine, so the command is configured, not guessed.
                var skipped = "";
                // Missing axis means "all". A "homeCommands" entry keyed "all" is used directly
                // before the per-axis order.
                string axis = ((string?)b["axis"] ?? "all").Trim().ToLowerInvariant();
                // Commands are set per axis in homeCommands; "all" runs them in homeOrder.
                string cmd;
                // A configured entry for the axis is used as is.
                if (_cfg.HomeCommands.TryGetValue(axis, out var axisCmd) && !string.IsNullOrWhiteSpace(axisCmd))
                {
                    // The single-axis command.
                    cmd = axisCmd;
                }
                else if (axis == "all")
                {
                    // run the axes that ARE set, in the configured order (Z first): axes with no
                    // command are reported instead of silently left out
                    var order = (_cfg.HomeOrder ?? "z,x,y").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // Lists axes in the order that have no command, for the skipped note.
                    var missing = order.Where(a => !_cfg.HomeCommands.TryGetValue(a, out var v) || string.IsNullOrWhiteSpace(v)).ToList();
                    // Joins the configured commands with newlines in order. For example, with z
                    // and x set and y unset, this gives z's and x's commands, and the note names Y
                    // as skipped.
                    cmd = string.Join("\n", order.Select(a => _cfg.HomeCommands.TryGetValue(a, out var v) ? v : "").Where(v => !string.IsNullOrWhiteSpace(v)));
                    // The note is added only if at least one command will run; otherwise the
                    // refusal below is returned.
                    if (missing.Count > 0 && !string.IsNullOrWhiteSpace(cmd))
                        skipped = " (no command set for " + string.Join(", ", missing).ToUpperInvariant() + " - skipped)";
                }
                else cmd = "";
                // Refuses with the config key to set when there is nothing to run.
                if (string.IsNullOrWhiteSpace(cmd))
                    return (false,
                        "No HOME " + axis.ToUpperInvariant() + " command set. In t360machine.json on the " +
                        "CNC12 PC set \"homeCommands\", for example \"z\": \"M92/Z\" (Z up to its switch), " +
                        "\"y\": \"M91/Y\", \"x\": \"M91/X\" - M91 = minus end, M92 = plus end, matching " +
                        "where each switch is.", null);
                // Jog is released before homing moves the machine.
                JogRelease("home");
                // The newline-joined commands go to the backend in one call.
                var homeErr = _backend.RunMdi(cmd);
                // The success text shows the order as given, upper-cased and split on commas
                // without trimming, followed by the commands joined with commas.
                return homeErr is null
                    ? (true, $"HOME {(axis == "all" ? string.Join(" > ", (_cfg.HomeOrder ?? "z,x,y").ToUpperInvariant().Split(',', StringSplitOptions.None)) : axis.ToUpperInvariant())} running: {cmd.Replace("\n", ", ")}{skipped}", null)
                    : (false, homeErr, null);
            }

            // Zeroes the chosen axes at the current position.
            case "/setzero":
            {
                // Part zero: set the given axes to 0 at the current position.
                string axis = ((string?)b["axis"] ?? "").Trim().ToLowerInvariant();
                // Axis letters map to the numbers passed to SetZero: x=1, y=2, z=3. "xy" passes 1
                // and 2.
                var idx = axis switch
                {
                    "x" => new[] { 1 },
                    "y" => new[] { 2 },
                    "z" => new[] { 3 },
                    "xy" => new[] { 1, 2 },
                    "xyz" or "all" => new[] { 1, 2, 3 },
                    _ => Array.Empty<int>(),
                };
                // Any other spelling, such as "yx" or "", is refused.
                if (idx.Length == 0) return (false, "axis must be x, y, z, xy or xyz", null);
                // The backend gets the axis numbers.
                var setErr = _backend.SetZero(idx);
                // Success text names the axes as sent.
                return setErr is null
                    ? (true, "Part zero set: " + axis.ToUpperInvariant() + " = 0 here (active WCS).", null)
                    : (false, setErr, null);
            }

            // Moves to zero using the configured command.
            case "/gotozero":
                // Jog is released before the move.
                JogRelease("go to zero");
                // Runs the configured command text as given, with no check that it is set.
                var gzErr = _backend.RunMdi(_cfg.GoToZeroCommand);
                // The success message repeats the command that was sent.
                return gzErr is null
                    ? (true, "Moving: " + _cfg.GoToZeroCommand, null) : (false, gzErr, null);

            // Sets the feed override percentage.
            case "/override":
            {
                // Starts at 100, so a missing field means 100%.
                int pct = 100;
                // A value that is not a whole number is refused.
                try { pct = (int?)b["percent"] ?? 100; } catch { return (false, "percent must be a whole number", null); }
                // `actual` is what the backend reports as applied, and it is returned on failure
                // too.
                var ovrErr = _backend.SetFeedOverride(pct, out var actual);
                // The reply uses `actual`, not the value that was asked for.
                return ovrErr is null
                    ? (true, $"Feed override {actual}%", new { percent = actual })
                    : (false, ovrErr, new { percent = actual });
            }

            // JobPaths keeps other paths out, but an unexpected one gets a plain refusal here.
            default:
                // Refuses with "unknown".
                return (false, "unknown", null);
        }

        // Turns a backend result of null-or-error into the common tuple with no data.
        static (bool, string, object?) Outcome(string? err, string sent) => err is null ? (true, sent, null) : (false, err, null);
    }

    /// <summary>Shape the /status body for the bridge client.</summary>
    private static object BridgeStatus(MachineSnapshot s)
    {
        // Feed hold counts as running for the bridge.
        bool running = s.State is "Running" or "FeedHold";
        // Torch state comes from "TorchOn" as in TrackLastJob; a missing entry is off.
        bool torchOn = s.Io.TryGetValue("TorchOn", out var t) && t == true;
        // Missing numbers become 0 (override 100), so the client always gets numbers. A
        // disconnected machine reports the state "OFFLINE".
        return new
        {
            connected = s.Connected,
            simulated = s.Simulated,
            state = s.Connected ? s.State.ToUpperInvariant() : "OFFLINE",
            x = s.Work.X ?? 0.0,
            y = s.Work.Y ?? 0.0,
            z = s.Work.Z ?? 0.0,
            feed = s.FeedRate ?? 0.0,
            @override = s.FeedOverridePct ?? 100,
            arc_volts = s.Thc.ArcVolts ?? 0.0,
            running,
            feedhold = s.State == "FeedHold",
            estop = s.State == "EStop",
            interlocks_ok = s.Connected && s.Faults.Count == 0 && s.State != "EStop",
            thc_active = running && torchOn && (s.Thc.Mode == "auto" || s.Thc.Mode == "smartsense" || s.Thc.Mode == "smartsense_every"),
            thc = s.Thc,
            job = s.JobFile,
            line = s.JobLine,
            faults = s.Faults,
            msg = s.Error,
            jog = s.Jog,
            last_job = s.LastJob,
            messages = s.Messages,
            read_ms = s.ReadMs,
        };
    }

    /// <summary>
    /// Every WebSocket reply has the same shape: type "resp", the echoed id, ok, and either data or
    /// error, never both.
    /// </summary>
    private static string Resp(JsonNode? id, bool ok, object? data = null, string? error = null)
    {
        // The id is the node cloned in HandleRequest.
        var r = new JsonObject { ["type"] = "resp", ["id"] = id, ["ok"] = ok };
        // Data goes through the shared serializer options, so replies use the same naming as
        // status pushes. Null data is stored as a JSON null.
        if (ok) r["data"] = JsonSerializer.SerializeToNode(data, ServiceConfig.Json);
        else r["error"] = error;
        // Serialized once into text.
        return r.ToJsonString();
    }

    /// <summary>
    /// Checks a supplied token against the configured one.
    /// </summary>
    private bool TokenOk(string? given)
    {
        // If either side is missing or empty, the request is refused before any comparison.
        if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(_cfg.Token)) return false;
        // Both tokens are compared as UTF-8 bytes.
        var a = Encoding.UTF8.GetBytes(given);
        // The configured token is encoded the same way.
        var b = Encoding.UTF8.GetBytes(_cfg.Token);
        // FixedTimeEquals returns false for inputs of different length and compares equal-length
        // inputs without stopping at the first difference.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Writes one complete JSON response and closes it. The response must not be used afterwards.
    /// </summary>
    private static async Task WriteJson(HttpListenerResponse res, int code, object body)
    {
        // Uses the shared serializer options, like every other reply.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, ServiceConfig.Json));
        // The status is set before the body is written.
        res.StatusCode = code;
        // Content type is JSON.
        res.ContentType = "application/json";
        // Content length is set before writing, so the listener sends a fixed-length body instead
        // of chunked output.
        res.ContentLength64 = bytes.Length;
        // Writes the body.
        await res.OutputStream.WriteAsync(bytes);
        // Close finishes the exchange; on a WebSocket path this only runs when the request was
        // refused.
        res.Close();
    }

    // ---------------------------------------------------------------------------------------------
    //  Per-client state + a send lock (WebSocket sends must be serialized).
    // ---------------------------------------------------------------------------------------------
    private sealed class Client
    {
        /// <summary>
        /// Set from the shared counter and never 0.
        /// </summary>
        public int Id { get; }
        /// <summary>
        /// Receives are done only by ReceiveLoopAsync; sends go through `_send`.
        /// </summary>
        public WebSocket Socket { get; }
        /// <summary>
        /// One permit: a request reply and a status push never write to the socket at the same
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);

        /// <summary>
        /// Holds the id and socket.
        /// </summary>
        public Client(int id, WebSocket s) { Id = id; Socket = s; }

        /// <summary>
        /// Waits for the lock, so a reply is never dropped.
        /// </summary>
        public async Task SendAsync(string text)
        {
            // Has no cancellation, so it waits for an ongoing send to finish.
            await _send.WaitAsync();
            // The lock is released in finally.
            try
            {
                // A socket that closed while waiting is skipped without error.
                if (Socket.State == WebSocketState.Open)
                    await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text,
                        endOfMessage: true, CancellationToken.None);
            }
            finally { _send.Release(); }
        }

        /// <summary>
        /// Status pushes never block the poll loop; they are dropped instead of queued.
        /// </summary>
        public void TrySendStatus(string frame)
        {
            // Wait(0) takes the lock only if it is free at that moment; a client still sending its
            // last frame misses this one.
            if (Socket.State != WebSocketState.Open || !_send.Wait(0)) return;
            // The send runs in the background and keeps the lock until it finishes; the release is
            // in its finally.
            _ = Task.Run(async () =>
            {
                // Send errors are swallowed; the receive loop finds the broken socket.
                try
                {
                    // The same frame string is sent to every client.
                    await Socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text,
                        endOfMessage: true, CancellationToken.None);
                }
                catch { }
                finally { _send.Release(); }
            });
        }

        /// <summary>
        /// Sends only our half of the close and never throws.
        /// </summary>
        public async Task CloseAsync(string reason)
        {
            // All errors are ignored.
            try
            {
                // Closes only if the socket is open or the client already sent its close;
                // otherwise there is nothing to send.
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    // Two seconds bounds a close that the peer never acknowledges.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    // CloseOutputAsync does not wait for the peer's close frame.
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, cts.Token);
                }
            }
            catch { }
        }
    }
}

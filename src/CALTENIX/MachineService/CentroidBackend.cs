/*
 * Connects to the CNC12 controller through one CNCPipe object, which a polling reader and command
 * threads share; every use of that pipe is serialized by _pipeLock. TryConnect opens the pipe,
 * records version and licence facts, installs an I/O watch list (the configured points, then the
 * jog LEDs) and clears latched jog keys. Read then builds one snapshot per call, group by group.
 * Between groups it calls YieldToJog, so a jog press or command that registered through JogLock
 * can take the pipe mid-poll. A timed-out position read or any read exception drops the
 * connection, and every later call reports "Not connected" until TryConnect succeeds again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CentroidAPI;

namespace CALTENIX.MachineService;

/// <summary>
/// The <b>real</b> machine. Talks to Centroid CNC12 over its API pipe.
/// </summary>
public sealed class CentroidBackend : IMachineBackend, IDisposable
{
    public CentroidBackend(ServiceConfig cfg)
    {
        _cfg = cfg;
        // Only the fixed entries are set here; the version, build, machine and licence keys are
        // added by TryConnect.
        _info["backend"] = "centroid";
        _info["apiCompiledIn"] = "true";
    }

    public string Name => "centroid";
    public bool Simulated => false;
    /// <summary>
    /// Set true only at the end of a successful TryConnect; cleared by Lost, a read exception and
    /// Dispose. It is always checked together with a local copy of _pipe.
    /// </summary>
    public bool IsConnected { get; private set; }
    /// <summary>
    /// Carries the reason into the Disconnected snapshots and is cleared by a successful connect.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>Skin event numbers for the six jog keys.</summary>
    public static readonly Dictionary<string, int> JogEvents = new()
    {
        ["x+"] = 39, ["x-"] = 37, ["y+"] = 33, ["y-"] = 43, ["z+"] = 35, ["z-"] = 45,
    };

    /// <summary>Skin-panel keys: selector / step size / jog fast-slow (records 26-29, 38).</summary>
    private static readonly Dictionary<string, int> PanelKeys = new()
    {
        ["inc_cont"] = 26, ["x1"] = 27, ["x10"] = 28, ["x100"] = 29, ["fast_slow"] = 38,
    };
    /// <summary>Jog LED outputs appended to the watch list: selector, step sizes, speed.</summary>
    private static readonly int[] JogLeds = { 1082, 1083, 1084, 1085, 1094 };

    public Dictionary<string, string> Info()
    {
        // A copy is returned under the lock, so callers get a stable view even while a reconnect
        // rewrites the entries.
        lock (_info) return new Dictionary<string, string>(_info);
    }

    /// <summary>
    /// If a jog press is waiting for the pipe, step out of the lock briefly so it gets through.
    /// </summary>
    private void YieldToJog()
    {
        // With no press waiting this returns at once, so an ordinary poll pays nothing extra.
        if (Volatile.Read(ref _jogWaiting) == 0) return;
        // The caller must hold _pipeLock exactly once, as Read's lock statement does. If the lock
        // were held in a nested way, this single Exit would not free the pipe for the waiting
        // press.
        Monitor.Exit(_pipeLock);
        // The finally always takes the lock back, so ReadLocked carries on under the lock whether
        // the wait ended early or ran all 20 one-millisecond sleeps.
        try
        {
            // Bounded, and ends the instant the pending press gets through.
            for (int spin = 0; spin < 20 && Volatile.Read(ref _jogWaiting) > 0; spin++) Thread.Sleep(1);
        }
        finally { Monitor.Enter(_pipeLock); }
    }

    /// <summary>
    /// Take the pipe, with the press waiting flag held for the wait - that flag is what stops
    /// an in-flight read's YieldToJog from holding the pipe while the press waits behind it.
    /// </summary>
    private void JogLock(ref bool taken, int timeoutMs = -1)
    {
        // The count is raised before the wait and lowered after it, whether or not the lock was
        // won. While it is above zero, any read in flight steps out at its next YieldToJog.
        // WithPipe also goes through here, so commands get the same priority over polling.
        Interlocked.Increment(ref _jogWaiting);
        // TryEnter sets taken only when the lock is acquired, and callers exit only in that case.
        // The default timeout of -1 waits without limit.
        try { Monitor.TryEnter(_pipeLock, timeoutMs, ref taken); }
        finally { Interlocked.Decrement(ref _jogWaiting); }
    }

    // -------------------------------------------------------------- connection

    public bool TryConnect()
    {
        // Any exception below is caught: _pipe goes back to null and IsConnected stays false. The
        // _info entries already written stay in place.
        try
        {
            // CNC12 must already be running: the pipe only exists then.
            var pipe = new CNCPipe(_cfg.PipeTimeoutSeconds);
            // When IsConstructed reports false there is no pipe to use, and the method returns
            // before assigning _pipe.
            if (!pipe.IsConstructed())
            {
                LastError = "CNC12 not reachable (is CNC12 running? the API pipe opens when CNC12 starts)";
                IsConnected = false;
                return false;
            }
            // _pipe is set before IsConnected becomes true. Readers test both, so they keep
            // returning Disconnected until the end of this method.
            _pipe = pipe;

            string ver = "";
            // Each query keeps its own return code. A failed one records null for its key instead
            // of aborting the connect.
            var rc = pipe.system.GetSoftwareVersion(ref ver);
            var rcType = pipe.system.GetMachineType(out var t);
            var rcLic = pipe.system.GetUnlockVersion(out var lic);
            var rcAcorn = pipe.state.GetAcornBoardRevision(out int acorn);

            lock (_info)
            {
                // For example, if GetMachineType succeeds but GetUnlockVersion does not,
                // machineType holds the type name and license holds null.
                _info["cnc12Version"] = Ok(rc) ? ver : null;
                _info["cnc12Build"] = pipe.CNC12BuildRevision.ToString();
                _info["apiBuild"] = pipe.APIBuildRevision.ToString();
                _info["machineType"] = Ok(rcType) ? t.ToString() : null;
                _info["license"] = Ok(rcLic) ? lic.ToString() : null;
                _info["acornRevision"] = Ok(rcAcorn) ? acorn.ToString() : null;
            }

            // The I/O watch list: the configured points, then the jog LEDs - ReadLocked relies
            // on this order.
            _watch = _cfg.Io.Select(p => new CNCPipe.Plc.IOMBit
            {
                type = p.Type == "Output" ? CNCPipe.Plc.BitType.Output
                     : p.Type == "Memory" ? CNCPipe.Plc.BitType.Memory
                                          : CNCPipe.Plc.BitType.Input,
                number = p.Number,
            }).ToList();
            // The jog LEDs always follow the configured points, so ReadLocked can find them at
            // index _cfg.Io.Count onward.
            foreach (int num in JogLeds)
                _watch.Add(new CNCPipe.Plc.IOMBit { type = CNCPipe.Plc.BitType.Output, number = num });
            // The list is passed by ref. If it fails, only a warning is logged: each later
            // GetWatchList that reports failure makes every point read as null.
            if (_watch.Count > 0 && !pipe.plc.SetWatchList(ref _watch))
                Log.Warn("SetWatchList failed; I/O will show as unknown");

            // Clear any jog key left latched by an earlier run.
            foreach (int ev in JogEvents.Values)
            {
                // Each release has its own try, so one failing event neither skips the others nor
                // fails the connect.
                try { pipe.plc.SetSkinEventState(ev, 0); } catch { }
            }
            // No key is latched after the loop above, so the record of a held key is dropped too.
            _held = null;

            // Connected is flagged only after the watch list and jog keys are set up, so the first
            // poll sees a complete list.
            IsConnected = true;
            LastError = null;
            Log.Info($"CNC12 {_info["cnc12Version"]} (build {_info["cnc12Build"]}), API build {_info["apiBuild"]}, " +
                     $"{_info["machineType"]} rev {_info["acornRevision"]}, license {_info["license"]}");
            return true;
        }
        catch (Exception ex)
        {
            // Clearing _pipe here keeps a half-opened pipe from being used by any caller.
            _pipe = null;
            LastError = "Connect failed: " + ex.GetType().Name + ": " + ex.Message;
            IsConnected = false;
            return false;
        }
    }

    public MachineSnapshot Read()
    {
        // This quick path skips the lock while disconnected.
        if (!IsConnected) return MachineSnapshot.Disconnected(Name, false, LastError);
        // A single lock statement here is what lets YieldToJog release the pipe completely.
        lock (_pipeLock) return ReadLocked();
    }

    /// <summary>One pass of reads. Runs under _pipeLock.</summary>
    private MachineSnapshot ReadLocked()
    {
        var pipe = _pipe;   // snapshot: a reader thread can null _pipe between checks
        // Both checks use the local copy, so the rest of the pass works on one pipe object even if
        // another thread clears _pipe.
        if (!IsConnected || pipe is null) return MachineSnapshot.Disconnected(Name, false, LastError);
        var sw = Stopwatch.StartNew();
        try
        {
            // The sequence number is taken at the start of the pass, so a pass that later fails
            // still uses up a number.
            var snap = new MachineSnapshot { Seq = ++_seq, Backend = Name, Simulated = false, Connected = true };
            var state = pipe.state;

            // ---- position ----------------------------------------------------------
            double[] pos = Array.Empty<double>();
            // The API fills the array by ref. It starts empty, so a reply without data still
            // reaches Axes as an empty array.
            var rc = state.GetCurrentMachinePosition(ref pos);
            // Only TIMED_OUT on this first read counts as a lost pipe. Any other failure just
            // leaves snap.Machine unset and the pass goes on.
            if (Broken(rc)) return Lost("machine position");
            if (Ok(rc)) snap.Machine = Axes(pos, includeY2: true);

            double[] loc = Array.Empty<double>();
            rc = state.GetCurrentLocalPosition(ref loc);
            // Work coordinates never carry Y2; only machine coordinates map it.
            if (Ok(rc)) snap.Work = Axes(loc, includeY2: false);

            // ---- work coordinate system -------------------------------------------
            // Worked example: if (int)wcs is 0, n is 1 and the label is "WCS1 (G54)"; if it is 5,
            // the label is "WCS6 (G59)"; if it is 6 or more, the label is "WCS7" and so on, with
            // no G code.
            if (Ok(pipe.wcs.GetActiveWcs(out var wcs)) && wcs != CNCPipe.Wcs.WCS.WCS_INVALID)
            {
                int n = (int)wcs + 1;
                snap.Wcs = n <= 6 ? $"WCS{n} (G{53 + n})" : $"WCS{n}";
            }
            // Any units value other than English or Metric leaves Units as null.
            if (Ok(state.GetUnitsOfMeasureDro(out var units)))
                snap.Units = units switch { CNCPipe.State.UnitsOfMeasure.English => "in",
                                            CNCPipe.State.UnitsOfMeasure.Metric => "mm", _ => null };

            // Let a waiting jog press through between groups of reads.
            YieldToJog();
            // ---- feed rate / override ----------------------------------------------
            // Feed rate and override are set only when their reads succeed; otherwise the snapshot
            // keeps its defaults.
            if (Ok(state.GetFeedrate(out double fr))) snap.FeedRate = fr;
            if (Ok(state.GetFeedrateOverride(out int fo))) snap.FeedOverridePct = fo;

            // ---- program -----------------------------------------------------------
            YieldToJog();
            bool running = false;
            // gotRun records whether the run flag can be believed. When it is false, the overall
            // state below becomes "Unknown" unless a fault comes first.
            bool gotRun = Ok(state.IsJobRunning(ref running));
            // A blank job name is treated as no job and leaves JobFile unset.
            if (Ok(state.GetFullPathJobNameCurrent(out string prog)) && !string.IsNullOrWhiteSpace(prog))
                snap.JobFile = prog;
            // Line / subprogram / stack of the running job; the stack-level-zero line wins
            // when it is valid. Only read mid-job.
            if (gotRun && running)
            {
                // A reported line of 0 or less is ignored, so the snapshot never shows a
                // meaningless line number.
                if (Ok(state.GetCurrentLineInfo(out int l, out int si, out int st)) && l > 0)
                {
                    snap.JobLine = l; snap.JobProg = si; snap.JobStack = st;
                }
                // A valid level-zero line replaces JobLine and sets JobStack to 0, but JobProg
                // keeps the value from the call above.
                if (Ok(state.GetCurrentStackLevelZeroLineInfo(out int l0, out _)) && l0 > 0)
                {
                    snap.JobLine = l0; snap.JobStack = 0;
                }
            }

            // ---- feed hold -----------------------------------------------------------
            var fhs = CNCPipe.State.FeedHoldState.FH_INVALID;
            // The return code is ignored. If the read fails, fhs stays FH_INVALID and FeedHold is
            // never chosen; the hold state counts only while a job runs.
            state.GetFeedHoldState(ref fhs);

            // ---- jog state ------------------------------------------------------------
            // Jogging is reported only when no job runs and this read succeeded.
            bool jogOk = Ok(state.GetJogState(out bool jogging));

            // ---- faults ------------------------------------------------------------
            YieldToJog();
            // Only a definite true adds the fault; an unreadable bit gives null and adds nothing.
            // A true value later puts EStop ahead of every other state.
            bool? estop = SysBit(pipe, MpuToPcSysVarBit.APP_BIT_IO_COMMUNICATIONS_INTERRUPTED_SIGNAL);
            if (estop == true) snap.Faults.Add("Stop / E-stop active");
            if (SysBit(pipe, MpuToPcSysVarBit.APP_BIT_IO_DRIVE_FAULT) == true) snap.Faults.Add("Drive fault");
            if (SysBit(pipe, MpuToPcSysVarBit.APP_BIT_PLC_FAULT) == true) snap.Faults.Add("PLC fault");

            // ---- I/O ------------------------------------------------------------------
            YieldToJog();
            // Once connected the list holds at least the five jog LEDs.
            if (_watch.Count > 0)
            {
                // GetWatchList refreshes the states in place. When it returns false, every
                // configured point is reported as null rather than as a stale value.
                bool ok = pipe.plc.GetWatchList(ref _watch);
                // The points are matched by position, which relies on the order TryConnect built.
                for (int i = 0; i < _cfg.Io.Count; i++)
                {
                    bool? val = null;
                    if (ok && i < _watch.Count)
                        val = _watch[i].state switch { CNCPipe.Plc.IOState.IO_ON => true,
                                                       CNCPipe.Plc.IOState.IO_OFF => false, _ => null };
                    // Values are keyed by configured name, so a repeated name keeps only the later
                    // point's value.
                    snap.Io[_cfg.Io[i].Name] = val;
                }
                // Jog LEDs after the configured points: 1082 on = incremental (off = continuous);
                // step LEDs 1083 = x1, 1084 = x10, 1085 = x100; 1094 on = slow.
                bool? Watched(int k)
                {
                    // Worked example: with three configured points, Watched(0) reads _watch[3],
                    // the first jog LED, and Watched(4) reads _watch[7].
                    int kk = _cfg.Io.Count + k;
                    if (!ok || kk >= _watch.Count) return null;
                    return _watch[kk].state switch { CNCPipe.Plc.IOState.IO_ON => true,
                                                     CNCPipe.Plc.IOState.IO_OFF => false, _ => null };
                }
                var incSel = Watched(0);
                snap.Jog.Mode = incSel is null ? null : (incSel == true ? "incremental" : "continuous");
                // The x100 LED is checked first, so the largest lit step wins; with none lit the
                // increment is null.
                snap.Jog.Increment = Watched(3) == true ? 100
                                   : Watched(2) == true ? 10
                                   : Watched(1) == true ? 1 : null;
                var slow = Watched(4);
                snap.Jog.Speed = slow is null ? null : (slow == true ? "slow" : "fast");
            }
            // Active shows the key this backend latched, not what the controller reports.
            snap.Jog.Active = _held;
            snap.Jog.Allowed = _cfg.AllowJog;

            // ---- messages ---------------------------------------------------------------
            YieldToJog();
            // Messages are fetched on ticks 0, PollHz, 2·PollHz and so on, and the cached list is
            // reused in between. Math.Max makes a PollHz of 0 or less mean every tick.
            if (_msgTick++ % Math.Max(1, _cfg.PollHz) == 0)
            {
                // The whole list is replaced with the last five non-blank lines; a failed fetch
                // keeps the previous list.
                if (Ok(pipe.message_window.GetMessages(out var msgs)) && msgs != null)
                    _lastMessages = msgs.Where(m => !string.IsNullOrWhiteSpace(m)).TakeLast(5).ToList();
            }
            snap.Messages = _lastMessages;

            // ---- THC ----------------------------------------------------------------------
            YieldToJog();
            // The THC read comes last, after the fault and run flags that the overall state uses.
            snap.Thc = ReadThc(pipe);

            // ---- overall state -------------------------------------------------------------
            if (estop == true) snap.State = "EStop";
            else if (snap.Faults.Count > 0) snap.State = "Alarm";
            else if (!gotRun) snap.State = "Unknown";
            else if (running && fhs == CNCPipe.State.FeedHoldState.FH_IN_HOLD) snap.State = "FeedHold";
            else if (running) snap.State = "Running";
            else if (jogOk && jogging) snap.State = "Jogging";
            else snap.State = "Idle";

            // The time covers the whole pass, including any time spent yielding the pipe to jog
            // presses.
            snap.ReadMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
            return snap;
        }
        catch (Exception ex)
        {
            // Any exception drops the connection, so later reads return Disconnected at once
            // instead of failing on every poll.
            IsConnected = false;
            _pipe = null;
            LastError = "Read failed: " + ex.GetType().Name + ": " + ex.Message;
            return MachineSnapshot.Disconnected(Name, false, LastError);
        }
    }

    // -------------------------------------------------------------- THC

    /// <summary>A machine parameter as a number; null if it could not be read.</summary>
    private double? Param(CNCPipe pipe, int n)
    {
        // null means the call itself failed; a value of 0 that was read successfully still comes
        // back as 0.
        return Ok(pipe.parameter.GetMachineParameterValue(n, out double v)) ? v : null;
    }

    /// <summary>A PLC word value (THC scaled values). Null = unreadable.</summary>
    private double? Word(CNCPipe pipe, int w)
    {
        // The integer word is widened to double so it can be multiplied by the volts-per-word
        // factor.
        return Ok(pipe.plc.GetWordValue(w, out int v)) ? v : null;
    }

    /// <summary>
    /// Reads the THC values: the mode from parameter 523, arc / sensed volts from PLC words
    /// 20 / 21 scaled by P518 x P525, and the preset from P511.
    /// </summary>
    private ThcStatus ReadThc(CNCPipe pipe)
    {
        // A new status object is made each pass, so every value that is not read stays null.
        var t = new ThcStatus();

        // Slow-changing parameters, read once per PollHz ticks.
        if (_thcTick++ % Math.Max(1, _cfg.PollHz) == 0 || _p518 is null)
        {
            // A null _p518 forces the read again, so a failed or first read is retried on the next
            // pass instead of waiting PollHz ticks.
            _p511 = Param(pipe, 511); _p518 = Param(pipe, 518); _p525 = Param(pipe, 525);
        }

        // P523 is read on every pass because SetThcMode can change it at any time.
        var p523 = Param(pipe, 523);
        if (p523 is null) return t;                      // not readable: every THC value stays null
        t.P523 = (int)Math.Round(p523.Value);
        t.Mode = ThcStatus.ModeOf(t.P523.Value);
        // The NotInstalled flag is the bit with value 32 of the rounded code.
        t.NotInstalled = (t.P523.Value & 32) != 0;

        // Worked example: P518 = 0.5 and P525 = 2 give 1.0 volt per word; a word 20 of 1234 then
        // gives ArcVolts 1234.0. If either parameter is null, no voltage is reported.
        double? vpw = (_p518 is { } a && _p525 is { } b) ? a * b : null;
        if (vpw is { } vp)
        {
            var aw = Word(pipe, 20);
            if (aw is { } av) t.ArcVolts = Math.Round(av * vp, 1);
            var sw = Word(pipe, 21);
            if (sw is { } sv) t.SensedVolts = Math.Round(sv * vp, 1);
            if (_p511 is { } pv) t.PresetVolts = Math.Round(pv * vp, 1);
            // SmartSense (either form) holds the sensed level, so show that one; otherwise the preset.
            t.TargetVolts = t.Mode is "smartsense" or "smartsense_every" ? t.SensedVolts : t.PresetVolts;
        }
        return t;
    }

    /// <summary>
    /// Set the THC mode by rewriting parameter 523 (idle only), then read it back to confirm.
    /// </summary>
    public string? SetThcMode(string mode, out int newP523)
    {
        // -1 is what callers see on every failure path; only success overwrites it.
        newP523 = -1;
        // The permission flag is checked before any pipe work.
        if (!_cfg.AllowThcModeChange)
            return "THC mode changes are turned off in t360machine.json (allowThcModeChange).";
        // Reading, writing and confirming all happen under one lock, so no poll or jog can slip
        // between them.
        lock (_pipeLock)
        {
            var pipe = _pipe;
            if (!IsConnected || pipe is null) return "Not connected to CNC12.";
            try
            {
                bool running = false;
                if (!Ok(pipe.state.IsJobRunning(ref running))) return "Could not read the job state from CNC12.";
                // The mode is changed only while the machine is idle; an unreadable run state also
                // refuses.
                if (running) return "A job is running - change the THC mode when the machine is idle.";

                var cur = Param(pipe, 523);
                if (cur is null) return "Could not read P523 from CNC12.";
                int code = (int)Math.Round(cur.Value);
                // ThcStatus.Apply works out the new code from the current one. When it equals the
                // current code, the write is skipped.
                int target = ThcStatus.Apply(code, mode);

                if (target != code)
                {
                    var rc = pipe.parameter.SetMachineParameter(523, target);
                    if (!Ok(rc)) return $"CNC12 refused P523 = {target}: {rc}";
                }

                // The read-back runs even when no write was needed, so success always means the
                // controller reports the target.
                var read = Param(pipe, 523);
                if (read is null || (int)Math.Round(read.Value) != target)
                    return $"P523 read back as {(read is null ? "unknown" : read.Value.ToString())}, expected {target}.";

                newP523 = target;
                Log.Info($"THC mode -> {mode}: P523 {code} -> {target}");
                // null means success; any other return value is the reason shown to the user.
                return null;
            }
            catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
        }
    }

    // -------------------------------------------------------------- jog

    /// <summary>Non-null = the reason jog is refused right now.</summary>
    private string? JogBlocked(CNCPipe pipe)
    {
        // The checks run in order: the configured permission, the job state, E-stop, then API
        // restriction. The first failure is returned.
        if (!_cfg.AllowJog) return "Jogging is turned off in t360machine.json (allowJog).";
        bool running = false;
        if (!Ok(pipe.state.IsJobRunning(ref running))) return "Could not read the job state from CNC12.";
        if (running) return "A job is running - no jogging.";
        bool? estop = SysBit(pipe, MpuToPcSysVarBit.APP_BIT_IO_COMMUNICATIONS_INTERRUPTED_SIGNAL);
        // An unreadable E-stop bit refuses jogging too, unlike Guard, which refuses only on a
        // definite E-stop.
        if (estop != false) return estop == true ? "CNC12 is in E-stop." : "Could not read the E-stop state.";
        bool restricted = false;
        // Failing to read the restriction flag does not block; only a confirmed restriction does.
        if (Ok(pipe.state.IsAPIRestricted(ref restricted)) && restricted)
            return "CNC12 has the API restricted right now (a CNC12 dialog or menu is open?).";
        return null;
    }

    /// <summary>Press a jog key (hold-to-move, like the skin buttons): the key stays latched
    /// until it is released.</summary>
    public string? JogPress(char axis, int dir)
    {
        // Any dir above 0 means '+', and 0 or below means '-'. Worked example: ('X', 1) becomes
        // "x+", which maps to event 39.
        string key = $"{char.ToLowerInvariant(axis)}{(dir > 0 ? '+' : '-')}";
        // Only the six keys in JogEvents are accepted; any other axis letter is refused here.
        if (!JogEvents.TryGetValue(key, out int ev)) return "unknown jog '" + key + "'";

        // Fast path: that key is already live (the client re-sends until the first ack lands).
        if (_held == key && IsConnected) return null;

        // When a press for the key already held arrives, the line above returns without touching
        // the lock. Otherwise the press waits for the pipe with no time limit and counts as
        // waiting, so reads in progress yield to it.
        bool taken = false;
        JogLock(ref taken);
        try
        {
            // The pipe is copied after the lock is taken, because the poll thread may have dropped
            // it while this press waited.
            var pipe = _pipe;
            if (!IsConnected || pipe is null) return "Not connected to CNC12.";
            try
            {
                // Inside the lock: the press may have waited out previous waiters.
                if (_held == key) return null;

                // A refused press also releases any held key, so a blocking condition that appears
                // during a hold stops the motion.
                string? blocked = JogBlocked(pipe);
                if (blocked != null) { ReleaseLocked(pipe); return blocked; }

                // Drop any other held key before pressing this one.
                ReleaseLocked(pipe);

                // Setting the event state to 1 latches the key until ReleaseLocked sets it back to
                // 0.
                var rcInput = pipe.plc.SetSkinEventState(ev, 1);
                if (!Ok(rcInput))
                {
                    // The release after a refused press is defensive: all six keys are set to off
                    // even though only this one was tried.
                    ReleaseLocked(pipe);
                    return $"CNC12 refused jog {key}: {rcInput}";
                }
                // _held is set only after the press succeeds, so the fast path never skips a press
                // that did not take.
                _held = key;
                return null;
            }
            catch (Exception ex)
            {
                // The release has its own try, so an exception in the release cannot replace the
                // original error message.
                try { ReleaseLocked(pipe); } catch { }
                return ex.GetType().Name + ": " + ex.Message;
            }
        }
        finally { if (taken) Monitor.Exit(_pipeLock); }
    }

    /// <summary>Release every jog key. Waits for the pipe at most 500 ms; if the pipe could not
    /// be taken in time the release is still sent.</summary>
    public void JogReleaseAll()
    {
        // `taken` stays false when the lock is not won within 500 ms, and then no Exit is
        // attempted.
        bool taken = false;
        try
        {
            JogLock(ref taken, timeoutMs: 500);
            var pipe = _pipe;
            // A null pipe skips the release; there is nothing to send to.
            if (pipe != null) ReleaseLocked(pipe);
        }
        catch (Exception ex) { Log.Warn("Jog release failed: " + ex.Message); }
        finally { if (taken) Monitor.Exit(_pipeLock); }
    }

    /// <summary>Caller must hold _pipeLock.</summary>
    private void ReleaseLocked(CNCPipe pipe)
    {
        // Every key is set to off, not just the held one, which also clears keys latched by other
        // means.
        string? was = _held;
        // An exception from any call escapes before _held is cleared; each caller catches it.
        foreach (int ev in JogEvents.Values) pipe.plc.SetSkinEventState(ev, 0);
        _held = null;
        if (was != null) Log.Info("Jog " + was + " released");
    }

    /// <summary>
    /// Skin-panel jog keys (26-29 selector/step, 38 fast-slow) - pulsed: input on, a beat,
    /// off.
    /// </summary>
    public string? JogPanelKey(string key)
    {
        // Only the five panel keys are accepted; unknown names are refused before the pipe is
        // used.
        if (!PanelKeys.TryGetValue(key, out int ev)) return "unknown jog panel key '" + key + "'";
        lock (_pipeLock)
        {
            var pipe = _pipe;
            if (!IsConnected || pipe is null) return "Not connected to CNC12.";
            // Panel keys go through the same jog checks as the axis keys.
            string? blocked = JogBlocked(pipe);
            if (blocked != null) return blocked;
            var rcIn = pipe.plc.SetSkinEventState(ev, 1);
            if (!Ok(rcIn)) return $"CNC12 refused {key}: {rcIn}";
        }
        // The sleep runs with the lock released, so polling and other commands carry on during the
        // 150 ms press.
        Thread.Sleep(150);
        lock (_pipeLock)
        {
            var pipe = _pipe;
            // The release is sent even if the connection flag has dropped since the press; it is
            // skipped only when _pipe is null.
            pipe?.plc.SetSkinEventState(ev, 0);
        }
        return null;
    }

    // -------------------------------------------------------------- program / setup

    private string? Guard(CNCPipe pipe, bool idleOnly)
    {
        // The job-control permission is checked first, so no pipe call is made when it is off.
        if (!_cfg.AllowJobControl) return "Job control is turned off in t360machine.json (allowJobControl).";
        bool? estop = SysBit(pipe, MpuToPcSysVarBit.APP_BIT_IO_COMMUNICATIONS_INTERRUPTED_SIGNAL);
        // Only a definite E-stop refuses here; an unreadable bit lets the command go ahead.
        if (estop == true) return "CNC12 is in E-stop / fault - clear it first.";
        if (idleOnly)
        {
            bool running = false;
            if (!Ok(pipe.state.IsJobRunning(ref running))) return "Could not read the job state from CNC12.";
            if (running) return "A job is running.";
        }
        bool restricted = false;
        if (Ok(pipe.state.IsAPIRestricted(ref restricted)) && restricted)
            return "CNC12 has the API restricted right now (a CNC12 dialog or menu is open?).";
        return null;
    }

    /// <summary>Run a CNC12 command while holding the pipe (waits at most 2 s for it).</summary>
    private string? WithPipe(Func<CNCPipe, string?> f)
    {
        // Counted as a waiting press (see JogLock).
        bool acquired = false;
        // Commands wait up to 2 s and count as waiting presses, so a poll in progress yields to
        // them at its next YieldToJog.
        JogLock(ref acquired, timeoutMs: 2000);
        // A pipe still held after 2 s refuses the command rather than sharing the pipe.
        if (!acquired) return "CNC12 is busy - try again.";
        try
        {
            var pipe = _pipe;
            if (!IsConnected || pipe is null) return "Not connected to CNC12.";
            // A null return from f means success. Exceptions become the returned message.
            return f(pipe);
        }
        catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
        finally { Monitor.Exit(_pipeLock); }
    }

    /// <summary>
    /// The press and the release each take the pipe on their own, so the 150 ms hold does not stall
    /// polling.
    /// </summary>
    private string? Pulse(int ev, string what)
    {
        // Press the skin event, hold it 150 ms, release it.
        var err = WithPipe(p =>
        {
            if (!Ok(p.plc.SetSkinEventState(ev, 1))) return $"CNC12 refused {what}.";
            return null;
        });
        // Only a failed press is reported. The release result is ignored and the method returns
        // success.
        if (err != null) return err;
        Thread.Sleep(150);
        WithPipe(p => { p.plc.SetSkinEventState(ev, 0); return null; });
        return null;
    }

    // Skin event records for the cycle buttons and the feed override bar.
    private const int EvCycleCancel = 46, EvFeedHold = 49, EvCycleStart = 50;
    private const int EvFoMinus = 52, EvFo100 = 53, EvFoPlus = 54;

    /// <summary>Load a job file into CNC12 (idle only).</summary>
    public string? JobLoad(string path)
    {
        // The file is checked on this PC before the pipe is taken, and the path is passed to CNC12
        // unchanged.
        if (!File.Exists(path)) return "File not found on the CNC12 PC: " + path;
        return WithPipe(p =>
        {
            // Loading requires an idle machine as well as the job-control permission.
            var refused = Guard(p, idleOnly: true);
            if (refused != null) return refused;
            var rcL = p.job.Load(path);
            if (!Ok(rcL)) return $"CNC12 refused to load {Path.GetFileName(path)}: {rcL}";
            Log.Info("Loaded " + path);
            return null;
        });
    }

    public string? JobStart()
    {
        // With idleOnly false, a running job does not block cycle start, but E-stop, API
        // restriction and the permission flag still do.
        string? err = WithPipe(p => Guard(p, idleOnly: false));
        if (err != null) return err;
        // Only the record of a held key is dropped; no release is sent. After this, a later press
        // of the same key is not skipped by the fast path.
        _held = null;
        Log.Info("CYCLE START");
        return Pulse(EvCycleStart, "cycle start");
    }

    public string? JobHold()
    {
        // Feed hold runs no Guard, so it is pulsed regardless of the job-control flag or E-stop.
        Log.Info("FEED HOLD");
        return Pulse(EvFeedHold, "feed hold");
    }

    public string? JobStop()
    {
        Log.Info("CYCLE CANCEL");
        // Cancel through the API and also pulse the panel's cycle cancel key.
        string? noted = WithPipe(p =>
        {
            // The API cancel runs first, and its refusal is only noted.
            var rc = p.job.CancelExecution();
            return Ok(rc) ? null : "cancel refused";
        });
        // The panel key is pulsed whether or not the API cancel worked; an error is returned only
        // when both routes failed.
        string? err = Pulse(EvCycleCancel, "cycle cancel");
        // Succeed if EITHER cancel route took.
        if (noted != null && err != null) return noted;
        return null;
    }

    /// <summary>
    /// Feed override to a percentage, by pulsing the override bar keys (52 = minus,
    /// 53 = 100%, 54 = plus) and reading the override back after each step.
    /// </summary>
    public string? SetFeedOverride(int percent, out int now)
    {
        // Requests are kept within 0 to 200; for example, 250 becomes 200.
        percent = Math.Clamp(percent, 0, 200);
        int cur = -1;
        // Each read stores the override in cur through Set. A failed read returns a message and
        // leaves cur at its last value.
        Func<string?> read = () => WithPipe(p =>
            Ok(p.state.GetFeedrateOverride(out var v)) ? Set(v) : "read failed");
        string? Set(int v) { cur = v; return null; }

        string? err = read();
        if (err != null) { now = -1; return err; }
        // A request for 100% first tries the 100% key once.
        if (Math.Abs(cur - percent) >= 5 && percent == 100)
        {
            // The pulse result is ignored; the read after the short pause shows whether the key
            // took effect.
            Pulse(EvFo100, "feed override 100%");
            Thread.Sleep(80);
            read();
        }
        // At most 30 single-step pulses are sent, stopping once cur is within 4 of the target.
        for (int attempt = 0; attempt < 30 && Math.Abs(cur - percent) >= 5; attempt++)
        {
            int before = cur;
            Pulse(cur < percent ? EvFoPlus : EvFoMinus, "feed override");
            Thread.Sleep(60);
            read();
            // When a step changes nothing, the loop stops instead of using up its remaining
            // attempts.
            if (cur == before) break;   // CNC12 refused to move further
        }
        now = cur;
        Log.Info($"Feed override -> {cur}%");
        // The result is an error only when the override ends 10 or more away. Worked example:
        // target 57 stuck at 50 is 7 away and returns null.
        return Math.Abs(cur - percent) >= 10
            ? $"Feed override is at {cur}% (CNC12 steps / limits; a feed knob may control it)." : null;
    }

    /// <summary>Zero the WORK coordinates (SetWorkpieceOrigin) on the given axes. Machine coordinates
    /// are fixed by the machine and cannot be set.</summary>
    public string? SetZero(int[] axes) => WithPipe(p =>
    {
        // Zeroing requires an idle machine, with no E-stop and no API restriction.
        var refused = Guard(p, idleOnly: true);
        if (refused != null) return refused;
        // The axes are zeroed in the given order; the first refusal stops the loop, and axes
        // already zeroed stay zeroed.
        foreach (int axis in axes)
        {
            var rc = p.wcs.SetWorkpieceOrigin(axis);
            if (!Ok(rc)) return $"CNC12 refused to zero axis {axis}: {rc}";
        }
        Log.Info("Part zero set on axis " + string.Join(",", axes));
        return null;
    });

    /// <summary>Run MDI lines in the background, one at a time, each waited out (bounded);
    /// comment lines are skipped. E-stop stops the run.</summary>
    public string? RunMdi(string gcode)
    {
        // Lines are split on '\n' and trimmed, which also strips '\r'. Worked example: "G0
        // X1\r\n(note)\n;x\nG1 Y2" becomes ["G0 X1", "G1 Y2"].
        var lines = (gcode ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.StartsWith("(") && !l.StartsWith(";")).ToList();
        if (lines.Count == 0) return "Nothing to run.";
        // Taken in one step, so two calls at once cannot both get past it.
        if (Interlocked.Exchange(ref _mdiBusy, 1) == 1) return "Still running the previous command.";
        // An early E-stop check gives the caller an immediate refusal instead of a failure that
        // only reaches the log.
        string? blocked = WithPipe(p =>
        {
            bool? estop = SysBit(p, MpuToPcSysVarBit.APP_BIT_IO_COMMUNICATIONS_INTERRUPTED_SIGNAL);
            return estop == true ? "E-stop" : null;
        });
        if (blocked != null) { Volatile.Write(ref _mdiBusy, 0); return blocked; }
        // The caller gets null as soon as the task starts; each line's outcome is only logged.
        _ = Task.Run(() =>
        {
            try
            {
                foreach (var line in lines)
                {
                    // Each line checks E-stop again and is sent under the pipe, so the check and
                    // the send cannot be split by another command.
                    string? err = WithPipe(p =>
                    {
                        bool? estop = SysBit(p, MpuToPcSysVarBit.APP_BIT_IO_COMMUNICATIONS_INTERRUPTED_SIGNAL);
                        if (estop == true) return "E-stop";
                        var rc = p.job.RunCommand(line, false);
                        return Ok(rc) ? null : rc.ToString();
                    });
                    // The first failure or E-stop stops all remaining lines.
                    if (err != null) { Log.Warn($"MDI '{line}' stopped: {err}"); return; }
                    Log.Info("MDI: " + line);
                    // The short pause gives the controller time to start the line before the run
                    // flag is polled.
                    Thread.Sleep(300);
                    // Wait for the line to finish - bounded.
                    for (int i = 0; i < 1800; i++)
                    {
                        // running starts as true, so a failed read counts as still running. The
                        // wait is bounded at 1800 polls of at least 100 ms each, after which the
                        // next line is sent anyway.
                        bool running = true;
                        WithPipe(p => { p.state.IsJobRunning(ref running); return null; });
                        if (!running) break;
                        Thread.Sleep(100);
                    }
                }
            }
            finally { Volatile.Write(ref _mdiBusy, 0); }
        });
        return null;
    }

    // -------------------------------------------------------------- helpers

    /// <summary>Map an axis array to X / Y / Z, plus Y2 from the configured index when asked.</summary>
    private AxisPos Axes(double[]? a, bool includeY2)
    {
        // A null or short array leaves the missing axes at their defaults.
        var p = new AxisPos();
        if (a == null) return p;
        if (a.Length > 0) p.X = a[0];
        if (a.Length > 1) p.Y = a[1];
        if (a.Length > 2) p.Z = a[2];
        // Y2AxisIndex is 1-based: an index of 4 reads a[3] and needs at least four values. An
        // index of 0 or below, or null, leaves Y2 unset.
        if (includeY2 && _cfg.Y2AxisIndex is >= 1 && a.Length >= _cfg.Y2AxisIndex.Value)
            p.Y2 = a[_cfg.Y2AxisIndex.Value - 1];
        return p;
    }

    private static bool? SysBit(CNCPipe pipe, MpuToPcSysVarBit bit)
    {
        // null covers both a failed call and a state that is neither on nor off.
        if (!Ok(pipe.plc.GetPlcSystemVariableBit(bit, out var v))) return null;
        return v switch { CNCPipe.Plc.IOState.IO_ON => true, CNCPipe.Plc.IOState.IO_OFF => false, _ => null };
    }

    /// <summary>Pipe gone - CNC12 closed? Without this the reader logged the same timeout every poll forever.</summary>
    private MachineSnapshot Lost(string what)
    {
        // Dropping the pipe and the flag makes later polls return Disconnected at once instead of
        // timing out again and again.
        IsConnected = false;
        _pipe = null;
        LastError = "CNC12 pipe broken while reading " + what + " (CNC12 closed?)";
        return MachineSnapshot.Disconnected(Name, false, LastError);
    }

    /// <summary>
    /// Every return code other than SUCCEED counts as failure, even where no data is lost.
    /// </summary>
    private static bool Ok(CNCPipe.ReturnCode rc) => rc == CNCPipe.ReturnCode.SUCCEED;
    /// <summary>
    /// Only a timeout marks the pipe as gone; other failures leave the connection up.
    /// </summary>
    private static bool Broken(CNCPipe.ReturnCode rc) => rc == CNCPipe.ReturnCode.TIMED_OUT;

    // -------------------------------------------------------------- disposal

    public void Dispose()
    {
        // Keys are released first, while the pipe is still there to carry the release.
        JogReleaseAll();
        _pipe = null;   // the pipe has no Close()
        // Clearing the flag makes every later call report "Not connected".
        IsConnected = false;
    }

    // -------------------------------------------------------------- state
    private readonly ServiceConfig _cfg;
    /// <summary>
    /// _seq is only incremented inside ReadLocked, under the pipe lock.
    /// </summary>
    private long _seq;
    /// <summary>
    /// The poll thread can set this to null at any time, so every user copies it to a local first.
    /// </summary>
    private CNCPipe? _pipe;
    private int _thcTick, _msgTick;                         // read gates
    /// <summary>
    /// Cached between parameter refreshes. _p518 and _p525 together give the volts-per-word factor;
    /// _p511 gives the preset.
    /// </summary>
    private double? _p511, _p518, _p525;                    // preset / volts-per-word inputs
    private readonly Dictionary<string, string> _info = new();   // feeds Info()

    // The pipe is one shared object - reads (poll thread) and jog presses / commands
    // (other threads) must serialize.
    private readonly object _pipeLock = new();

    private List<CNCPipe.Plc.IOMBit> _watch = new();        // configured I/O points, then the jog LEDs
    /// <summary>
    /// Reused between message reads, so snapshots between fetches share the same list.
    /// </summary>
    private List<string> _lastMessages = new();

    /// <summary>
    /// The busy flag (1 = busy) is set before the E-stop check, and cleared on a refusal or in
    /// the MDI task's finally.
    /// </summary>
    private int _mdiBusy;
    /// <summary>
    /// Volatile because the fast path in JogPress reads it without the lock.
    /// </summary>
    private volatile string? _held;                            // jog direction currently held
    /// <summary>
    /// Changed only through Interlocked and read through Volatile.Read, so waiters are counted
    /// correctly across threads.
    /// </summary>
    private int _jogWaiting;                                   // presses queued at the lock
}

/*
 * The simulation backend: no machine is connected, and positions and I/O are fake. It keeps one
 * simulated machine in memory and each command changes it as the machine would, behind the same
 * permission and state checks that CentroidBackend makes, with the same messages. A held jog
 * moves its axis on every Read; a started job runs one line per Read, taking X/Y/Z from the
 * line's axis words, with the io point TorchOn on while it runs. Axis words are work coordinates;
 * M91 and M92 home the named axes to machine 0.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CALTENIX.MachineService;

/// <summary>A machine in memory, for trying the service without CNC12.</summary>
public sealed class SimBackend : IMachineBackend
{
    public SimBackend(ServiceConfig cfg) { _cfg = cfg; }

    public string Name => "sim";
    public bool Simulated => true;
    public bool IsConnected { get; private set; }
    /// <summary>The simulation always connects, so there is never a reason to report.</summary>
    public string? LastError => null;

    public Dictionary<string, string> Info() => new() { ["backend"] = Name };

    public bool TryConnect() => IsConnected = true;

    public MachineSnapshot Read()
    {
        if (!IsConnected) return MachineSnapshot.Disconnected(Name, true, "not connected");
        lock (_lock)
        {
            // A held key moves its axis a step per read, a tenth of that at slow speed.
            if (_held is { } k) _machine[k[0] - 'x'] += (k[1] == '+' ? 1 : -1) * (_slow ? 0.01 : 0.1);
            // The running job takes one line per read and ends Idle after its last line.
            if (_state == "Running")
            {
                if (_line < _jobLines.Length) Move(_jobLines[_line++]);
                else _state = "Idle";
            }
            bool torch = _state == "Running";
            var snap = new MachineSnapshot
            {
                Seq = ++_seq, Backend = Name, Simulated = true, Connected = true,
                State = _state != "Idle" ? _state : _held != null ? "Jogging" : "Idle",
                Machine = new AxisPos { X = _machine[0], Y = _machine[1], Z = _machine[2] },
                Work = new AxisPos { X = _machine[0] - _origin[0], Y = _machine[1] - _origin[1], Z = _machine[2] - _origin[2] },
                Wcs = "WCS1 (G54)", Units = "in", FeedRate = _feed, FeedOverridePct = _override,
                JobFile = _jobFile, JobLine = _state != "Idle" ? _line : null,
                Jog = new JogStatus
                {
                    Mode = _incremental ? "incremental" : "continuous", Increment = _step,
                    Speed = _slow ? "slow" : "fast", Active = _held, Allowed = _cfg.AllowJog,
                },
                Thc = new ThcStatus
                {
                    P523 = _p523, Mode = ThcStatus.ModeOf(_p523), NotInstalled = (_p523 & 32) != 0,
                    ArcVolts = torch ? 120.0 : 0.0,
                },
            };
            foreach (var p in _cfg.Io) snap.Io[p.Name] = torch && p.Name == "TorchOn";
            return snap;
        }
    }

    // -------------------------------------------------------------- jog

    /// <summary>Non-null = the reason jog is refused right now.</summary>
    private string? JogBlocked()
    {
        if (!_cfg.AllowJog) return "Jogging is turned off in t360machine.json (allowJog).";
        return _state != "Idle" ? "A job is running - no jogging." : null;
    }

    public string? JogPress(char axis, int dir)
    {
        string key = $"{char.ToLowerInvariant(axis)}{(dir > 0 ? '+' : '-')}";
        if (key[0] is not ('x' or 'y' or 'z')) return "unknown jog '" + key + "'";
        lock (_lock)
        {
            string? blocked = JogBlocked();
            if (blocked != null) { _held = null; return blocked; }
            _held = key;
            return null;
        }
    }

    public void JogReleaseAll()
    {
        lock (_lock) _held = null;
    }

    public string? JogPanelKey(string key)
    {
        lock (_lock)
        {
            if (key is not ("inc_cont" or "x1" or "x10" or "x100" or "fast_slow")) return "unknown jog panel key '" + key + "'";
            string? blocked = JogBlocked();
            if (blocked != null) return blocked;
            if (key == "inc_cont") _incremental = !_incremental;
            else if (key == "fast_slow") _slow = !_slow;
            else _step = int.Parse(key[1..]);
            return null;
        }
    }

    // -------------------------------------------------------------- THC

    public string? SetThcMode(string mode, out int newP523)
    {
        newP523 = -1;
        if (!_cfg.AllowThcModeChange)
            return "THC mode changes are turned off in t360machine.json (allowThcModeChange).";
        lock (_lock)
        {
            if (_state != "Idle") return "A job is running - change the THC mode when the machine is idle.";
            int code = _p523;
            _p523 = newP523 = ThcStatus.Apply(code, mode);
            Log.Info($"THC mode -> {mode}: P523 {code} -> {_p523}");
            return null;
        }
    }

    // -------------------------------------------------------------- program / setup

    private string? Guard(bool idleOnly)
    {
        if (!_cfg.AllowJobControl) return "Job control is turned off in t360machine.json (allowJobControl).";
        return idleOnly && _state != "Idle" ? "A job is running." : null;
    }

    public string? JobLoad(string path)
    {
        if (!File.Exists(path)) return "File not found on the CNC12 PC: " + path;
        lock (_lock)
        {
            var refused = Guard(idleOnly: true);
            if (refused != null) return refused;
            _jobLines = File.ReadAllLines(path);
            _jobFile = Path.GetFullPath(path);
            Log.Info("Loaded " + path);
            return null;
        }
    }

    /// <summary>Starts the loaded job from its first line, or resumes it from a feed hold.</summary>
    public string? JobStart()
    {
        lock (_lock)
        {
            var refused = Guard(idleOnly: false);
            if (refused != null) return refused;
            _held = null;
            Log.Info("CYCLE START");
            if (_state == "Idle" && _jobFile != null) _line = 0;
            if (_state == "FeedHold" || _jobFile != null) _state = "Running";
            return null;
        }
    }

    public string? JobHold()
    {
        lock (_lock)
        {
            Log.Info("FEED HOLD");
            if (_state == "Running") _state = "FeedHold";
            return null;
        }
    }

    public string? JobStop()
    {
        lock (_lock)
        {
            Log.Info("CYCLE CANCEL");
            _state = "Idle";
            return null;
        }
    }

    public string? SetFeedOverride(int percent, out int now)
    {
        lock (_lock) now = _override = Math.Clamp(percent, 0, 200);
        Log.Info($"Feed override -> {now}%");
        return null;
    }

    public string? SetZero(int[] axes)
    {
        lock (_lock)
        {
            var refused = Guard(idleOnly: true);
            if (refused != null) return refused;
            foreach (int axis in axes) _origin[axis - 1] = _machine[axis - 1];
            Log.Info("Part zero set on axis " + string.Join(",", axes));
            return null;
        }
    }

    public string? RunMdi(string gcode)
    {
        var lines = (gcode ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.StartsWith("(") && !l.StartsWith(";")).ToList();
        if (lines.Count == 0) return "Nothing to run.";
        lock (_lock)
        {
            foreach (var line in lines) { Move(line); Log.Info("MDI: " + line); }
        }
        return null;
    }

    /// <summary>Carries out one G-code line's moves. Caller holds _lock.</summary>
    private void Move(string line)
    {
        // Comments in brackets or after ';' are not code.
        line = Regex.Replace(line, @"\(.*?\)|;.*", "").ToUpperInvariant();
        var home = Regex.Match(line, @"M9[12]\s*/\s*([XYZ]+)");
        if (home.Success) foreach (char a in home.Groups[1].Value) _machine[a - 'X'] = 0;
        foreach (Match w in Regex.Matches(line, @"([XYZF])\s*([-+]?\d*\.?\d+)"))
        {
            double v = double.Parse(w.Groups[2].Value, CultureInfo.InvariantCulture);
            char a = w.Groups[1].Value[0];
            if (a == 'F') _feed = v;
            else _machine[a - 'X'] = _origin[a - 'X'] + v;
        }
    }

    public void Dispose()
    {
        JogReleaseAll();
        IsConnected = false;
    }

    // -------------------------------------------------------------- state
    private readonly ServiceConfig _cfg;
    private readonly object _lock = new();
    private long _seq;
    private readonly double[] _machine = new double[3], _origin = new double[3];   // X, Y, Z
    private double _feed;
    private int _override = 100;
    private int _p523 = 1;                          // THC on (auto)
    private string? _held;                          // jog key held, "x+" ...
    private bool _incremental, _slow;
    private int _step = 1;
    private string? _jobFile;
    private string[] _jobLines = Array.Empty<string>();
    private int _line;                              // lines of the job run so far
    private string _state = "Idle";                 // Idle, Running or FeedHold
}

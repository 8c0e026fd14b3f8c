/*
 * STAND-IN, not Centroid's code: the one controller that every CNCPipe of this process talks to,
 * as every pipe on a CNC12 PC talks to the one running CNC12. CNC12 is a device program this
 * project cannot have, so this keeps a small controller in memory: positions and the work origin,
 * machine parameters, skin events and the jog LEDs, the loaded job and the message window.
 * Tests may set EStop, ApiRestricted and Closed; nothing else is meant to be set from outside.
 */
using System.Globalization;

namespace CentroidAPI;

public static class Cnc12
{
    /// <summary>E-stop pressed (the communications-interrupted system bit reads on).</summary>
    public static bool EStop { get; set; }
    /// <summary>A CNC12 dialog or menu holds the API.</summary>
    public static bool ApiRestricted { get; set; }
    /// <summary>CNC12 is not running: no pipe opens and every call times out.</summary>
    public static bool Closed { get; set; }

    internal static readonly object Sync = new();
    // Machine X, Y, Z and a fourth axis, the gantry's second Y motor, which follows Y.
    internal static readonly double[] Machine = new double[4];
    internal static readonly double[] Origin = new double[3];
    internal static double Feed;
    internal static int Override = 100;
    internal static readonly Dictionary<int, double> Params = new()
    {
        [511] = 1200,   // THC preset, in PLC word units
        [518] = 0.1,    // volts per word
        [525] = 1,      // volts-per-word scale
        [523] = 1,      // THC on (auto)
    };
    internal static readonly Dictionary<int, int> Words = new() { [20] = 0, [21] = 0 };   // arc, sensed
    internal static readonly Dictionary<int, int> Events = new();
    // Jog LEDs: 1082 incremental, 1083-1085 step x1 / x10 / x100, 1094 slow.
    internal static readonly HashSet<int> OutputsOn = new() { 1083 };
    internal static readonly List<string> Messages = new();

    internal static string? JobFile;
    internal static string[] JobLines = Array.Empty<string>();
    internal static int Line;           // line reported last, 1-based
    internal static bool Running, Hold;

    // Skin events: the jog keys, then the panel and cycle keys.
    private static readonly Dictionary<int, (int Axis, int Sign)> JogKeys = new()
    {
        [39] = (0, 1), [37] = (0, -1), [33] = (1, 1), [43] = (1, -1), [35] = (2, 1), [45] = (2, -1),
    };

    internal static CNCPipe.ReturnCode Rc => Closed ? CNCPipe.ReturnCode.TIMED_OUT : CNCPipe.ReturnCode.SUCCEED;

    internal static bool Jogging => JogKeys.Keys.Any(e => Events.GetValueOrDefault(e) == 1);

    /// <summary>
    /// The machine moves on at each position read: a latched jog key moves its axis a step (a
    /// tenth when slow), and a running job runs its next line, or ends after its last one.
    /// </summary>
    internal static void Tick()
    {
        foreach (var (ev, k) in JogKeys)
            if (Events.GetValueOrDefault(ev) == 1) SetAxis(k.Axis, Machine[k.Axis] + k.Sign * (OutputsOn.Contains(1094) ? 0.01 : 0.1));
        if (!Running || Hold) return;
        if (Line < JobLines.Length) Run(JobLines[Line++]);
        else { Running = false; Words[20] = 0; Messages.Add("Job finished"); }
    }

    private static void SetAxis(int axis, double v)
    {
        Machine[axis] = v;
        if (axis == 1) Machine[3] = v;
    }

    /// <summary>A skin key acts on its press, as CNC12's keys do; jog keys act while latched.</summary>
    internal static void Press(int ev)
    {
        switch (ev)
        {
            case 50:    // cycle start: resume a hold, or run the loaded job from the top
                if (Running) Hold = false;
                else if (JobLines.Length > 0) { Running = true; Hold = false; Line = 0; Words[20] = Words[21] = (int)Params[511]; }
                break;
            case 49: if (Running) Hold = true; break;
            case 46: Cancel(); break;
            case 52: Override = Math.Max(0, Override - 10); break;
            case 53: Override = 100; break;
            case 54: Override = Math.Min(200, Override + 10); break;
            case 26: Toggle(1082); break;
            case 38: Toggle(1094); break;
            case 27 or 28 or 29:
                OutputsOn.RemoveWhere(o => o is 1083 or 1084 or 1085);
                OutputsOn.Add(1083 + ev - 27);
                break;
        }
    }

    private static void Toggle(int output)
    {
        if (!OutputsOn.Remove(output)) OutputsOn.Add(output);
    }

    internal static void Cancel()
    {
        if (Running) Messages.Add("Job cancelled");
        Running = Hold = false;
        Words[20] = 0;
    }

    /// <summary>Carries out one G-code line: X/Y/Z words in work coordinates, F, and M91/M92 homing to machine 0.</summary>
    internal static void Run(string line)
    {
        int cut = line.IndexOfAny(new[] { '(', ';' });
        foreach (var word in (cut >= 0 ? line[..cut] : line).ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int axis = "XYZ".IndexOf(word[0]);
            if (word.StartsWith("M91/") || word.StartsWith("M92/"))
            {
                foreach (char a in word[4..].Where(a => "XYZ".Contains(a))) SetAxis("XYZ".IndexOf(a), 0);
            }
            else if (word.Length > 1 && double.TryParse(word[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                if (axis >= 0) SetAxis(axis, Origin[axis] + v);
                else if (word[0] == 'F') Feed = v;
            }
        }
    }
}

/*
 * One read of the whole machine, made by a backend on each poll and served as it stands: status
 * frames, get_status and GET /status are all built from it.
 */
namespace CALTENIX.MachineService;

public sealed class MachineSnapshot
{
    public long Seq { get; set; }
    public string Backend { get; set; } = "";
    public bool Simulated { get; set; }
    public bool Connected { get; set; }
    /// <summary>Idle, Running, FeedHold, Jogging, EStop, Alarm, Unknown or Disconnected.</summary>
    public string State { get; set; } = "Unknown";
    /// <summary>Why the backend is not connected; null while it is.</summary>
    public string? Error { get; set; }
    public AxisPos Machine { get; set; } = new();
    public AxisPos Work { get; set; } = new();
    /// <summary>Active work coordinate system, such as "WCS1 (G54)".</summary>
    public string? Wcs { get; set; }
    /// <summary>in or mm.</summary>
    public string? Units { get; set; }
    public double? FeedRate { get; set; }
    public int? FeedOverridePct { get; set; }
    public string? JobFile { get; set; }
    public int? JobLine { get; set; }
    public int? JobProg { get; set; }
    public int? JobStack { get; set; }
    public List<string> Faults { get; set; } = new();
    /// <summary>The configured I/O points by name; null = unknown.</summary>
    public Dictionary<string, bool?> Io { get; set; } = new();
    public JogStatus Jog { get; set; } = new();
    public List<string> Messages { get; set; } = new();
    public ThcStatus Thc { get; set; } = new();
    public LastJob? LastJob { get; set; }
    /// <summary>How long the read took.</summary>
    public double? ReadMs { get; set; }

    /// <summary>The snapshot of a backend that is not connected, carrying the reason.</summary>
    public static MachineSnapshot Disconnected(string backend, bool simulated, string? error)
        => new() { Backend = backend, Simulated = simulated, Connected = false, State = "Disconnected", Error = error };
}

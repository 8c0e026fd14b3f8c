/*
 * What the server needs of a machine: connect, read one snapshot, and the commands. Every command
 * returns null when it was done and otherwise the reason, as a sentence a user can act on.
 * Implemented by CentroidBackend (the real controller) and SimBackend (no machine).
 */
namespace CALTENIX.MachineService;

public interface IMachineBackend : IDisposable
{
    /// <summary>sim or centroid.</summary>
    string Name { get; }
    bool Simulated { get; }
    bool IsConnected { get; }
    /// <summary>Why the last connect or read failed; null while connected.</summary>
    string? LastError { get; }
    /// <summary>Facts about the backend and the controller, for get_info.</summary>
    Dictionary<string, string> Info();
    bool TryConnect();
    MachineSnapshot Read();

    /// <summary>Press and hold a jog key; dir above 0 is plus.</summary>
    string? JogPress(char axis, int dir);
    void JogReleaseAll();
    /// <summary>inc_cont, x1, x10, x100 or fast_slow.</summary>
    string? JogPanelKey(string key);
    string? SetThcMode(string mode, out int newP523);

    string? JobLoad(string path);
    string? JobStart();
    string? JobHold();
    string? JobStop();
    /// <summary>Sets the feed override (0-200) and gives back the value it now reads.</summary>
    string? SetFeedOverride(int percent, out int now);
    /// <summary>Zeroes work coordinates on the axes given as 1 = X, 2 = Y, 3 = Z.</summary>
    string? SetZero(int[] axes);
    /// <summary>Runs MDI lines, one per line of text; comment lines are skipped.</summary>
    string? RunMdi(string gcode);
}

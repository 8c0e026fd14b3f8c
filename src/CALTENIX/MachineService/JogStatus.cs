/*
 * The jog part of a snapshot: the panel's mode, step and speed as the machine reports them, and
 * the key this service holds.
 */
namespace CALTENIX.MachineService;

public sealed class JogStatus
{
    /// <summary>continuous or incremental; null when unknown.</summary>
    public string? Mode { get; set; }
    /// <summary>Incremental step: 1, 10 or 100; null when unknown.</summary>
    public int? Increment { get; set; }
    /// <summary>fast or slow; null when unknown.</summary>
    public string? Speed { get; set; }
    /// <summary>The jog key held now, such as "x+", or null.</summary>
    public string? Active { get; set; }
    /// <summary>allowJog from the settings.</summary>
    public bool Allowed { get; set; }
}

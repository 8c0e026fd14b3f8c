/*
 * The torch height control part of a snapshot, and the rule between the THC mode and parameter
 * P523. In P523, bit value 1 = THC on, 2 = SmartSense, 4 = SmartSense at every pierce and 32 =
 * THC not installed. Apply changes only bits 1, 2 and 4 and keeps every other bit.
 */
namespace CALTENIX.MachineService;

public sealed class ThcStatus
{
    /// <summary>The THC modes a client may set.</summary>
    public static readonly string[] Modes = { "off", "auto", "smartsense", "smartsense_every" };

    public int? P523 { get; set; }
    public string? Mode { get; set; }
    public bool? NotInstalled { get; set; }
    public double? ArcVolts { get; set; }
    public double? SensedVolts { get; set; }
    public double? PresetVolts { get; set; }
    /// <summary>The voltage the THC holds: the sensed one in SmartSense, else the preset.</summary>
    public double? TargetVolts { get; set; }

    /// <summary>The mode that a P523 value selects.</summary>
    public static string ModeOf(int p523)
        => (p523 & 1) == 0 ? "off" : (p523 & 4) != 0 ? "smartsense_every" : (p523 & 2) != 0 ? "smartsense" : "auto";

    /// <summary>The P523 value for a mode, keeping every bit but 1, 2 and 4.</summary>
    public static int Apply(int p523, string mode) => (p523 & ~7) | mode switch
    {
        "off" => 0,
        "auto" => 1,
        "smartsense" => 3,
        "smartsense_every" => 5,
        _ => throw new ArgumentException("unknown THC mode '" + mode + "'"),
    };
}

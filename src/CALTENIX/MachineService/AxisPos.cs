/*
 * One set of axis positions; an axis that could not be read stays null.
 */
namespace CALTENIX.MachineService;

public sealed class AxisPos
{
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Z { get; set; }
    /// <summary>The second Y motor of a gantry, machine coordinates only.</summary>
    public double? Y2 { get; set; }
}

/*
 * One configured I/O point: the name it is shown under, its kind (Input, Output or Memory) and
 * its number on the controller.
 */
namespace CALTENIX.MachineService;

/// <summary>An entry of "io" in t360machine.json.</summary>
public sealed class IoPoint
{
    public string Name { get; set; } = "";
    /// <summary>Input, Output or Memory; anything else reads as Input.</summary>
    public string Type { get; set; } = "Input";
    public int Number { get; set; }
}

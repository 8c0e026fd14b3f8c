/*
 * Where the last job ended: kept while a job runs, frozen when it stops and saved to
 * last_job.json beside the executable, so it survives a restart.
 */
namespace CALTENIX.MachineService;

public sealed class LastJob
{
    public string? File { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    /// <summary>Running while the job runs, then the machine's state when it ended, or Disconnected.</summary>
    public string? State { get; set; }
    /// <summary>Last line seen in the outermost program.</summary>
    public int? Line { get; set; }
    /// <summary>Last work position seen.</summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Z { get; set; }
    public bool TorchOn { get; set; }
    public List<string> Faults { get; set; } = new();
    public List<string> Messages { get; set; } = new();
}

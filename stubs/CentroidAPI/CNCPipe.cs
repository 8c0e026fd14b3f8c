/*
 * STAND-IN, not Centroid's code: a plain replacement for CentroidAPI.dll, which CNC12 installs, so
 * that the service builds and its centroid backend runs on a PC without CNC12. It holds only the
 * types and members CentroidBackend calls, written from those calls. Each call answers from the
 * one controller in Cnc12; while Cnc12.Closed is set every call answers TIMED_OUT.
 */
namespace CentroidAPI;

/// <summary>A pipe to CNC12, with one member per area of the API.</summary>
public class CNCPipe
{
    public enum ReturnCode { SUCCEED, FAILURE, TIMED_OUT }

    public CNCPipe(int timeoutSeconds) { }

    public bool IsConstructed() => !Cnc12.Closed;
    public int CNC12BuildRevision => 1;
    public int APIBuildRevision => 1;

    public Sys system { get; } = new();
    public State state { get; } = new();
    public Plc plc { get; } = new();
    public Wcs wcs { get; } = new();
    public Parameter parameter { get; } = new();
    public MessageWindow message_window { get; } = new();
    public Job job { get; } = new();

    /// <summary>A read; while CNC12 is closed it times out without touching the controller.</summary>
    private static ReturnCode Locked<T>(out T value, Func<T> read)
    {
        lock (Cnc12.Sync) { value = Cnc12.Closed ? default! : read(); return Cnc12.Rc; }
    }

    private static ReturnCode Change(Func<bool> act)
    {
        lock (Cnc12.Sync)
        {
            if (Cnc12.Closed) return ReturnCode.TIMED_OUT;
            return act() ? ReturnCode.SUCCEED : ReturnCode.FAILURE;
        }
    }

    public class Sys
    {
        public enum MachineTypes { MILL, LATHE, ROUTER, PLASMA }
        public enum UnlockVersions { FREE, PRO }

        public ReturnCode GetSoftwareVersion(ref string version) { version = "stand-in"; return Cnc12.Rc; }
        public ReturnCode GetMachineType(out MachineTypes type) { type = MachineTypes.PLASMA; return Cnc12.Rc; }
        /// <summary>The stand-in is unlicensed: it always reports the free version.</summary>
        public ReturnCode GetUnlockVersion(out UnlockVersions version) { version = UnlockVersions.FREE; return Cnc12.Rc; }
    }

    public class State
    {
        public enum UnitsOfMeasure { English, Metric }
        public enum FeedHoldState { FH_INVALID = -1, FH_NOT_IN_HOLD, FH_IN_HOLD }

        public ReturnCode GetAcornBoardRevision(out int revision) { revision = 0; return Cnc12.Rc; }

        public ReturnCode GetCurrentMachinePosition(ref double[] pos)
            => Locked(out pos, () => { Cnc12.Tick(); return (double[])Cnc12.Machine.Clone(); });

        public ReturnCode GetCurrentLocalPosition(ref double[] pos)
            => Locked(out pos, () => Cnc12.Origin.Select((o, i) => Cnc12.Machine[i] - o).ToArray());

        public ReturnCode GetUnitsOfMeasureDro(out UnitsOfMeasure units) { units = UnitsOfMeasure.English; return Cnc12.Rc; }
        public ReturnCode GetFeedrate(out double feed) => Locked(out feed, () => Cnc12.Feed);
        public ReturnCode GetFeedrateOverride(out int percent) => Locked(out percent, () => Cnc12.Override);
        public ReturnCode IsJobRunning(ref bool running) => Locked(out running, () => Cnc12.Running);
        public ReturnCode GetFullPathJobNameCurrent(out string path) => Locked(out path, () => Cnc12.JobFile ?? "");

        public ReturnCode GetCurrentLineInfo(out int line, out int subprogram, out int stack)
        {
            subprogram = stack = 0;
            return Locked(out line, () => Cnc12.Line);
        }

        public ReturnCode GetCurrentStackLevelZeroLineInfo(out int line, out int subprogram)
        {
            subprogram = 0;
            return Locked(out line, () => Cnc12.Line);
        }

        public ReturnCode GetFeedHoldState(ref FeedHoldState state)
            => Locked(out state, () => Cnc12.Hold ? FeedHoldState.FH_IN_HOLD : FeedHoldState.FH_NOT_IN_HOLD);

        public ReturnCode GetJogState(out bool jogging) => Locked(out jogging, () => Cnc12.Jogging);
        public ReturnCode IsAPIRestricted(ref bool restricted) { restricted = Cnc12.ApiRestricted; return Cnc12.Rc; }
    }

    public class Plc
    {
        public enum BitType { Input, Output, Memory }
        public enum IOState { IO_INVALID = -1, IO_OFF, IO_ON }

        /// <summary>One watched bit; GetWatchList fills in its state.</summary>
        public class IOMBit
        {
            public BitType type;
            public int number;
            public IOState state = IOState.IO_INVALID;
        }

        public bool SetWatchList(ref List<IOMBit> bits) => !Cnc12.Closed;

        public bool GetWatchList(ref List<IOMBit> bits)
        {
            lock (Cnc12.Sync)
            {
                if (Cnc12.Closed) return false;
                foreach (var b in bits)
                    b.state = b.type == BitType.Output && Cnc12.OutputsOn.Contains(b.number) ? IOState.IO_ON : IOState.IO_OFF;
                return true;
            }
        }

        /// <summary>Sets a skin key's input; a key acts when it goes from 0 to 1.</summary>
        public ReturnCode SetSkinEventState(int ev, int value) => Change(() =>
        {
            if (value == 1 && Cnc12.Events.GetValueOrDefault(ev) != 1) Cnc12.Press(ev);
            Cnc12.Events[ev] = value;
            return true;
        });

        public ReturnCode GetPlcSystemVariableBit(MpuToPcSysVarBit bit, out IOState state)
        {
            state = bit == MpuToPcSysVarBit.APP_BIT_IO_COMMUNICATIONS_INTERRUPTED_SIGNAL && Cnc12.EStop ? IOState.IO_ON : IOState.IO_OFF;
            return Cnc12.Rc;
        }

        public ReturnCode GetWordValue(int word, out int value) => Locked(out value, () => Cnc12.Words.GetValueOrDefault(word));
    }

    public class Wcs
    {
        public enum WCS { WCS_INVALID = -1, WCS1, WCS2, WCS3, WCS4, WCS5, WCS6 }

        public ReturnCode GetActiveWcs(out WCS wcs) { wcs = WCS.WCS1; return Cnc12.Rc; }

        /// <summary>Puts the work origin of an axis (1 = X) at its current position.</summary>
        public ReturnCode SetWorkpieceOrigin(int axis) => Change(() =>
        {
            if (axis < 1 || axis > 3) return false;
            Cnc12.Origin[axis - 1] = Cnc12.Machine[axis - 1];
            return true;
        });
    }

    public class Parameter
    {
        public ReturnCode GetMachineParameterValue(int number, out double value)
            => Locked(out value, () => Cnc12.Params.GetValueOrDefault(number));

        public ReturnCode SetMachineParameter(int number, double value) => Change(() => { Cnc12.Params[number] = value; return true; });
    }

    public class MessageWindow
    {
        public ReturnCode GetMessages(out string[] messages) => Locked(out messages, () => Cnc12.Messages.ToArray());
    }

    public class Job
    {
        /// <summary>Loads a job file; refused while a job runs or when the file is not there.</summary>
        public ReturnCode Load(string path) => Change(() =>
        {
            if (Cnc12.Running || !File.Exists(path)) return false;
            Cnc12.JobLines = File.ReadAllLines(path);
            Cnc12.JobFile = Path.GetFullPath(path);
            Cnc12.Line = 0;
            Cnc12.Messages.Add("Loaded " + Cnc12.JobFile);
            return true;
        });

        /// <summary>Runs one MDI line at once; refused while a job runs.</summary>
        public ReturnCode RunCommand(string line, bool wait) => Change(() =>
        {
            if (Cnc12.Running) return false;
            Cnc12.Run(line);
            return true;
        });

        public ReturnCode CancelExecution() => Change(() => { Cnc12.Cancel(); return true; });
    }
}

/// <summary>System bits the PC side can read from the motion controller.</summary>
public enum MpuToPcSysVarBit
{
    APP_BIT_IO_COMMUNICATIONS_INTERRUPTED_SIGNAL,
    APP_BIT_IO_DRIVE_FAULT,
    APP_BIT_PLC_FAULT,
}

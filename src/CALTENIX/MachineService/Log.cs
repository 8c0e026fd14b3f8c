/*
 * The service's log: one line on the console for each call, with the time and the level.
 */
namespace CALTENIX.MachineService;

public static class Log
{
    public static void Info(string msg) => Write("INFO ", msg);
    public static void Warn(string msg) => Write("WARN ", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string level, string msg) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}");
}

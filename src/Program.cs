/*
 * Starts the machine service: it either dumps a library's public API and exits, or takes a
 * machine-wide named mutex, loads settings, picks a backend and runs the server until it is
 * cancelled. The order matters. The mutex is taken before the config is read, and the backend is
 * created before the server. The backend is disposed after the server stops, whatever the outcome.
 * Backends registers a resolver before touching the controller library, so the sim path never
 * loads it. Exit code 0 means a clean stop or a second copy, and 1 means a startup failure.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using CALTENIX.MachineService;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Returns the value after the named flag, or null when the flag is absent or is the last
        // argument: for --config a.json it yields a.json, and for a trailing --config it yields
        // null.
        static string Arg(string[] a, string name)
        {
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        string dump = Arg(args, "--dump-api");
        // The API dump runs before the mutex is taken, so it works while another copy owns the
        // machine, and its exit code is returned unchanged.
        if (dump != null) return ApiDump.Run(dump);

        // Singleton: only one instance may own the machine/port.
        using var single = new Mutex(true, "Global\\CalmeriaMachineService", out bool first);
        // first is false when another process already holds the mutex; this copy then waits so the
        // warning can be read, and exits with 0.
        if (!first)
        {
            Log.Warn("The ValtaRen is already running on this PC - this copy will close.");
            Thread.Sleep(3000);
            return 0;
        }
        Log.Info($"ValtaRen {MachineServer.Version} starting - Owned by Calmeria LLC, Designed by Mr. Doe");

        ServiceConfig cfg;
        // With no --config flag, the settings file beside the executable is used; any load failure
        // ends startup with exit code 1.
        try { cfg = ServiceConfig.Load(Arg(args, "--config") ?? Path.Combine(AppContext.BaseDirectory, "t360machine.json")); }
        catch (Exception ex) { Log.Error("Config error: " + ex.Message); return 1; }

        // A --backend flag overrides the configured name, and either value is trimmed and
        // lower-cased so Create can match sim or centroid exactly.
        cfg.Backend = (Arg(args, "--backend") ?? cfg.Backend).Trim().ToLowerInvariant();
        IMachineBackend backend;
        // A missing CentroidAPI assembly gets a specific hint about the install folder; every
        // other creation error is logged by its message alone.
        try { backend = Backends.Create(cfg); }
        catch (FileNotFoundException fnf) when (fnf.FileName?.Contains("CentroidAPI", StringComparison.OrdinalIgnoreCase) == true)
        {
            Log.Error($"CentroidAPI.dll could not be loaded from '{cfg.Cnc12Dir}'. Set cnc12Dir in t360machine.json to your CNC12 folder (C:\\cncp for plasma).");
            return 1;
        }
        catch (Exception ex) { Log.Error(ex.Message); return 1; }

        if (backend.Simulated) Log.Warn("SIMULATION backend - no machine is connected. Positions and I/O are fake.");

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from killing the process, so RunAsync stops through the
        // token and the finally block still disposes the backend; the catch covers a cancel after
        // the source is disposed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Log.Info("Stopping..."); try { cts.Cancel(); } catch (ObjectDisposedException) { } };
        // On process exit and on an unhandled exception, all jog moves are released, so the
        // machine is not left moving when Main never reaches its own cleanup.
        AppDomain.CurrentDomain.ProcessExit += (_, __) => { try { cts.Cancel(); } catch (ObjectDisposedException) { } backend.JogReleaseAll(); };
        AppDomain.CurrentDomain.UnhandledException += (_, __) => backend.JogReleaseAll();

        var server = new MachineServer(cfg, backend);
        // The controller library can also fail to load later, during the run, so the same hint is
        // repeated here; a listener error usually means the port is taken.
        try { await server.RunAsync(cts.Token); }
        catch (FileNotFoundException fnf) when (fnf.FileName?.Contains("CentroidAPI", StringComparison.OrdinalIgnoreCase) == true)
        {
            Log.Error($"CentroidAPI.dll could not be loaded from '{cfg.Cnc12Dir}'. Set cnc12Dir in t360machine.json to your CNC12 folder (C:\\cncp for plasma).");
            return 1;
        }
        catch (System.Net.HttpListenerException hle)
        {
            Log.Error($"Could not start listener on port {cfg.Port}: {hle.Message} (port in use?)");
            return 1;
        }
        finally { backend.Dispose(); }
        return 0;
    }
}

internal static class Backends
{
    /// <summary>Pick the backend. The real one loads CentroidAPI.dll, so the resolver is
    /// registered first (kept out of Main so the sim path never triggers an assembly load).</summary>
    public static IMachineBackend Create(ServiceConfig cfg)
    {
        // The cases compare against the lower-cased name set in Main; any other name throws, which
        // Main logs before returning 1.
        switch (cfg.Backend)
        {
            case "sim": return new SimBackend(cfg);
            case "centroid":
                RegisterCentroidResolver(cfg.Cnc12Dir);
                return CreateCentroid(cfg);
            default: throw new ArgumentException("Unknown backend '" + cfg.Backend + "' (use sim or centroid)");
        }
    }

    /// <summary>
    /// NoInlining keeps the CentroidBackend reference in its own method, so the assembly is only
    /// needed when this method is compiled, after the resolver is in place.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static IMachineBackend CreateCentroid(ServiceConfig cfg) => new CentroidBackend(cfg);

    /// <summary>CentroidAPI.dll is taken from the CNC12 install folder; if it is not there,
    /// a copy next to the service is used instead.</summary>
    private static void RegisterCentroidResolver(string dir)
    {
        string resolved = Path.Combine(dir, "CentroidAPI.dll");
        string local = Path.Combine(AppContext.BaseDirectory, "CentroidAPI.dll");
        if (File.Exists(resolved)) Log.Info("CentroidAPI.dll: " + resolved);
        else if (File.Exists(local)) Log.Warn("CentroidAPI.dll not found in " + dir + "; using the copy next to the service");
        else Log.Warn("CentroidAPI.dll not found in " + dir + " (set cnc12Dir in t360machine.json)");
        // The handler answers only for CentroidAPI and returns null for every other name, so other
        // assemblies fall through to normal probing; file existence is checked again at load time,
        // so the install folder still wins over the local copy.
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            if (!string.Equals(name.Name, "CentroidAPI", StringComparison.OrdinalIgnoreCase)) return null;
            string p = File.Exists(resolved) ? resolved : (File.Exists(local) ? local : null);
            return p != null ? ctx.LoadFromAssemblyPath(p) : null;
        };
    }
}

/*
 * Gets the trading application's processes from a provider and either reports whether any is alive
 * or asks each one to close its main window. Each call fetches a fresh list and disposes every
 * handle it received. Close requests are logged, and a failure on one process is logged without
 * stopping the rest.
 */
using Serilog;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Requests graceful closure only after the user has confirmed the prompt.</summary>
public sealed class NinjaTraderProcessManager : INinjaTraderProcessManager
{
    private readonly INinjaTraderProcessProvider _processes;
    private readonly ILogger _log;

    public NinjaTraderProcessManager(ILogger? log = null)
        : this(new WindowsNinjaTraderProcessProvider(), log) { }

    internal NinjaTraderProcessManager(INinjaTraderProcessProvider processes, ILogger? log = null)
    {
        _processes = processes;
        // Without a logger, Serilog's static Log supplies one tagged with this class as source
        // context.
        _log = log ?? Log.ForContext<NinjaTraderProcessManager>();
    }

    public bool IsRunning()
    {
        var processes = _processes.GetProcesses();
        bool running = false;
        // The loop visits every handle instead of returning at the first live one, so all of them
        // get disposed.
        foreach (var process in processes)
        {
            using (process)
                if (!process.HasExited)
                    running = true;
        }
        return running;
    }

    /// <summary>
    /// Returns how many processes accepted the close message. True from CloseMainWindow means the
    /// message was sent, not that the process has exited. Exited processes are skipped, and so are
    /// those without a main window, which also log a warning.
    /// </summary>
    public int RequestClose()
    {
        var processes = _processes.GetProcesses();
        if (processes.Count == 0) return 0;

        int requested = 0;
        foreach (var process in processes)
        {
            using (process)
            {
                try
                {
                    if (process.HasExited) continue;
                    if (process.MainWindowHandle == IntPtr.Zero)
                    {
                        _log.Warning("NinjaTrader process {ProcessName} ({ProcessId}) has no main window; user must close it manually",
                            process.ProcessName, process.Id);
                        continue;
                    }

                    _log.Information("Requesting NinjaTrader process {ProcessName} ({ProcessId}) to close after explicit user action",
                        process.ProcessName, process.Id);
                    if (process.CloseMainWindow()) requested++;
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "Graceful NinjaTrader close attempt failed");
                }
            }
        }
        return requested;
    }
}

internal sealed class WindowsNinjaTraderProcessProvider : INinjaTraderProcessProvider
{
    /// <summary>
    /// Gathers the processes for each name in Nt8Detector.ProcessNames and wraps each one in a
    /// handle the caller disposes; no matches give an empty list.
    /// </summary>
    public IReadOnlyList<INinjaTraderProcessHandle> GetProcesses()
        => Nt8Detector.ProcessNames
            .SelectMany(System.Diagnostics.Process.GetProcessesByName)
            .Select(process => new WindowsNinjaTraderProcessHandle(process))
            .ToList();
}

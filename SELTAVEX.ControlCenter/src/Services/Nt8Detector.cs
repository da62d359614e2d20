/*
 * Finds NinjaTrader 8 for this Windows user: its user folder under Documents, whether that holds
 * bin\Custom (where packages install), and whether NinjaTrader is running.
 */
using System.Diagnostics;

namespace SELTAVEX.ControlCenter.Services;

public sealed class Nt8Detector : INt8Detector
{
    internal static readonly string[] ProcessNames = ["NinjaTrader"];
    private readonly string _root;
    private readonly Func<bool> _isRunning;

    /// <summary>
    /// Looks under Documents\NinjaTrader 8 and builds a new NinjaTraderProcessManager for each
    /// running check.
    /// </summary>
    public Nt8Detector() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8"),
        () => new NinjaTraderProcessManager().IsRunning()) { }

    /// <summary>
    /// Takes the folder and the running check as given, so detection can be pointed at any folder.
    /// </summary>
    internal Nt8Detector(string root, Func<bool> isRunning)
    {
        _root = root;
        _isRunning = isRunning;
    }

    /// <summary>
    /// PathExists is true only when bin\Custom exists under the root. The root path is returned
    /// even when it is absent.
    /// </summary>
    public Nt8DetectionResult Detect() =>
        new(_root, Directory.Exists(Path.Combine(_root, "bin", "Custom")), _isRunning());
}

/// <summary>
/// Wraps a Process and forwards each member to it. Disposing the handle disposes the Process.
/// </summary>
internal sealed class WindowsNinjaTraderProcessHandle(Process process) : INinjaTraderProcessHandle
{
    public bool HasExited => process.HasExited;
    public IntPtr MainWindowHandle => process.MainWindowHandle;
    public string ProcessName => process.ProcessName;
    public int Id => process.Id;
    public bool CloseMainWindow() => process.CloseMainWindow();
    public void Dispose() => process.Dispose();
}

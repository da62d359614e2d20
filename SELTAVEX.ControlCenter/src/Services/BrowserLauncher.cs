using System.Diagnostics;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Launches URLs in the default browser.</summary>
public sealed class BrowserLauncher : IBrowserLauncher
{
    /// <summary>Opens <paramref name="url"/> in the user's default browser using the shell.</summary>
    public void Open(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}

/*
 * Installs the products that ship as a Windows installer (.exe) rather than a package zip: it
 * runs the downloaded installer silently, and records the install once the installer exits 0.
 */
using System.Diagnostics;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

public sealed class WindowsUtilityInstaller : IWindowsUtilityInstaller
{
    private readonly ILocalDb _db;
    private readonly IChecksumService _checksum;
    private readonly Func<string, Task<int>> _runInstaller;
    private readonly Serilog.ILogger _log;

    public WindowsUtilityInstaller(ILocalDb db, IChecksumService? checksum = null,
        Func<string, Task<int>>? runInstaller = null, Serilog.ILogger? log = null)
    {
        _db = db;
        _checksum = checksum ?? new ChecksumService();
        _runInstaller = runInstaller ?? RunSilentAsync;
        _log = log ?? Serilog.Log.ForContext<WindowsUtilityInstaller>();
    }

    /// <summary>HeartBeat is installed by its own Windows installer.</summary>
    public static bool IsSupportedProduct(string productId) =>
        string.Equals(productId, HeartBeatInstallDiscovery.ProductId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(productId, "heartbeat", StringComparison.OrdinalIgnoreCase);

    public bool CanHandle(Product product) =>
        IsSupportedProduct(product.Id) || string.Equals(product.Type, "windows-utility", StringComparison.OrdinalIgnoreCase);

    public async Task<InstallResult> InstallAsync(string installerPath, Product product)
    {
        var exitCode = await _runInstaller(installerPath);
        if (exitCode != 0)
        {
            _log.Warning("{Product} installer exited with {Code}", product.Id, exitCode);
            return new InstallResult(false, $"{product.Name} installer exited with code {exitCode}.", product.Id, product.LatestVersion);
        }
        _db.RecordInstall(product.Id, product.LatestVersion, DateTime.UtcNow, product.Name, Path.GetFileName(installerPath),
            _checksum.ComputeSha256(installerPath), null, "exe");
        return new InstallResult(true, $"Installed {product.Name} {product.LatestVersion}.", product.Id, product.LatestVersion);
    }

    private static async Task<int> RunSilentAsync(string installerPath)
    {
        using var process = Process.Start(new ProcessStartInfo(installerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true })
            ?? throw new InvalidOperationException("The installer did not start.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}

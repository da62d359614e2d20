/*
 * Installs the products that ship as a Windows installer (.exe) rather than a package zip: it
 * runs the downloaded installer silently and, once it exits 0, confirms the install from the
 * evidence HeartBeat and GEX leave on disk and records the version and files that it names.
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

    internal const string GexProductId = "seltavex-gex";

    /// <summary>Where HeartBeat's install is confirmed after its installer ran.</summary>
    internal HeartBeatInstallDiscovery HeartBeat { get; init; } = new();

    /// <summary>Where GEX's install is confirmed after its installer ran.</summary>
    internal string GexRoot { get; init; } = GexInstallEvidence.InstallRoot;

    /// <summary>HeartBeat and GEX are installed by their own Windows installers.</summary>
    public static bool IsSupportedProduct(string productId) =>
        string.Equals(productId, HeartBeatInstallDiscovery.ProductId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(productId, "heartbeat", StringComparison.OrdinalIgnoreCase)
        || string.Equals(productId, GexProductId, StringComparison.OrdinalIgnoreCase);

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
        var version = product.LatestVersion;
        var installedAt = DateTime.UtcNow;
        string? root = null;
        IReadOnlyList<string> files = [];
        try
        {
            if (string.Equals(product.Id, GexProductId, StringComparison.OrdinalIgnoreCase))
                (files, root) = (GexInstallEvidence.ReadFiles(GexRoot, version), GexRoot);
            else if (IsSupportedProduct(product.Id))
            {
                var evidence = HeartBeat.Discover(version);
                (version, installedAt, root, files) = (evidence.Version, evidence.InstalledAt, evidence.InstallRoot, evidence.TrackedFiles);
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "{Product} install could not be confirmed", product.Id);
            return new InstallResult(false, ex.Message, product.Id, product.LatestVersion);
        }
        _db.RecordInstall(product.Id, version, installedAt, product.Name, Path.GetFileName(installerPath),
            _checksum.ComputeSha256(installerPath), root, "exe");
        _db.RecordInstalledFiles(product.Id, files);
        return new InstallResult(true, $"Installed {product.Name} {version}.", product.Id, version);
    }

    internal static async Task<int> RunSilentAsync(string installerPath)
    {
        using var process = Process.Start(new ProcessStartInfo(installerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true })
            ?? throw new InvalidOperationException("The installer did not start.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}

/*
 * Uninstalls an NT8 or MT5 library product: backs up every file recorded for it, deletes those
 * files and drops its LocalDb rows. A failure while deleting restores the backup. GEX is removed
 * by its own uninstaller instead.
 */
namespace SELTAVEX.ControlCenter.Services;

public sealed class ProductUninstaller : IProductUninstaller
{
    private readonly ILocalDb _db;
    private readonly INt8Detector _nt8;
    private readonly IBackupService _backup;
    /// <summary>
    /// Optional. When it is null, the NinjaTrader running check is skipped.
    /// </summary>
    private readonly INinjaTraderProcessManager? _processes;
    private readonly Serilog.ILogger _log;

    public ProductUninstaller(ILocalDb db, INt8Detector nt8, IBackupService backup,
        INinjaTraderProcessManager? processes = null, Serilog.ILogger? log = null)
    {
        _db = db;
        _nt8 = nt8;
        _backup = backup;
        _processes = processes;
        _log = log ?? Serilog.Log.ForContext<ProductUninstaller>();
    }

    public Task<UninstallResult> UninstallAsync(string productId, string productName) => Task.Run(async () =>
    {
        // A product with no LocalDb row counts as a successful uninstall.
        if (_db.GetInstall(productId) is not { } record)
            return new UninstallResult(true, $"{productName} is not installed.", productId);
        // GEX is handled before the NinjaTrader running check, so it can be removed while
        // NinjaTrader is open.
        if (string.Equals(productId, WindowsUtilityInstaller.GexProductId, StringComparison.OrdinalIgnoreCase))
            return await UninstallGexAsync(productId, productName);
        if (_processes?.IsRunning() == true)
            return new UninstallResult(false, "Please close NinjaTrader 8 before uninstalling " + productName + ".", productId);
        // Uses the install root recorded at install time, and falls back to the detected
        // NinjaTrader 8 folder when none was recorded. Backup paths are made relative to it.
        var root = record.InstallRoot ?? _nt8.Detect().Path;
        // Recorded files already gone from disk are skipped, so they neither fail the delete nor
        // enter the backup.
        var files = _db.GetInstalledFiles(productId).Where(File.Exists).ToList();
        var backup = _backup.CreateBackup(productId, files.Select(f => (f, Path.GetRelativePath(root, f))));
        try
        {
            // Deletion stops at the first failure. The restore that follows puts back every file
            // that was backed up.
            foreach (var file in files) File.Delete(file);
        }
        catch (Exception ex)
        {
            _backup.Restore(backup);
            _log.Error(ex, "Uninstall of {Product} failed; files restored", productId);
            return new UninstallResult(false, $"Could not uninstall {productName}: {ex.Message}", productId);
        }
        // The LocalDb rows are dropped only after every file has been deleted, so a failed
        // uninstall keeps the product recorded.
        _db.RemoveInstall(productId);
        _log.Information("Uninstalled {Product} ({Count} file(s)); backup {Dir}", productId, files.Count, backup.BackupDir);
        return new UninstallResult(true, $"Uninstalled {productName}. A backup is kept in {backup.BackupDir}.", productId);
    });

    /// <summary>Runs the GEX uninstaller silently and drops its row once that exits 0.</summary>
    private async Task<UninstallResult> UninstallGexAsync(string productId, string productName)
    {
        // If no uninstaller is found, the uninstall fails and the row is kept.
        if (GexInstallEvidence.FindUninstaller() is not { } uninstaller)
            return new UninstallResult(false, $"The {productName} uninstaller was not found.", productId);
        var exitCode = await WindowsUtilityInstaller.RunSilentAsync(uninstaller);
        // Any exit code other than 0 fails the uninstall and leaves the row in place.
        if (exitCode != 0)
            return new UninstallResult(false, $"{productName} uninstaller exited with code {exitCode}.", productId);
        _db.RemoveInstall(productId);
        _log.Information("Uninstalled {Product} through its uninstaller", productId);
        return new UninstallResult(true, $"Uninstalled {productName}.", productId);
    }
}

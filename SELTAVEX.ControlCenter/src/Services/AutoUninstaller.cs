/*
 * Reconciles the local install ledger against the server's entitlements and removes products whose
 * access has ended. RunAsync loads /me, keeps ledger rows whose product reports no access, drops
 * any that WindowsUtilityInstaller handles, and stops early when nothing is due or NT8 is running.
 * Each due product then goes through RemoveProduct, which backs up existing files through the
 * backup service before deleting them and removing the ledger row. A failure on one product is
 * logged and the loop moves on to the next.
 */
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Result of an <see cref="AutoUninstaller"/> run.</summary>
public enum AutoUninstallOutcome
{
    /// <summary>No installed product has lost entitlement; no removal was needed.</summary>
    None,
    /// <summary>Every de-entitled product was removed.</summary>
    Removed,
    /// <summary>Removal was deferred because NinjaTrader was running.</summary>
    DeferredNt8Running,
    /// <summary>Some removals failed; see the log for details.</summary>
    Failed
}

/// <summary>The outcome of a de-entitlement reconciliation pass.</summary>
public sealed record AutoUninstallResult(
    AutoUninstallOutcome Outcome,
    IReadOnlyList<string> ProductIds);

/// <summary>
/// If an installed product is no longer entitled, remove its files automatically:
/// take a backup, delete the recorded files and drop the local install row.
/// Products handled by <see cref="WindowsUtilityInstaller"/> are skipped.
/// Never removes anything while NT8 is open.
/// </summary>
public sealed class AutoUninstaller : IAutoUninstaller
{
    private readonly IApiClient _api;
    private readonly ILocalDb _db;
    private readonly INt8Detector _nt8;
    private readonly IBackupService _backup;
    private readonly Serilog.ILogger _log;

    /// <summary>
    /// Creates an auto-uninstaller that consults <paramref name="api"/> to find
    /// entitlement gaps against the local install ledger, and uses
    /// <paramref name="backup"/> to snapshot files before deleting them.
    /// </summary>
    public AutoUninstaller(
        IApiClient api,
        ILocalDb db,
        INt8Detector nt8,
        IBackupService backup,
        Serilog.ILogger? log = null)
    {
        _api = api;
        _db = db;
        _nt8 = nt8;
        _backup = backup;
        _log = log ?? Serilog.Log.ForContext<AutoUninstaller>();
    }

    /// <summary>
    /// Calls <c>GET /me</c>, finds installed products no longer entitled,
    /// and removes them (backup first). Defers while NinjaTrader is running.
    /// Individual product failures are counted but don't abort the run.
    /// </summary>
    /// <param name="ct">Cancellation token passed through to the API call.</param>
    public async Task<AutoUninstallResult> RunAsync(CancellationToken ct = default)
    {
        Shared.Dtos.MeResponse me;
        // Any exception from the API is logged and turned into the shared None result, so the run
        // ends without touching any file.
        try { me = await _api.GetMeAsync(ct); }
        catch (Exception ex) { _log.Warning(ex, "Auto-uninstall: could not load /me; skipping"); return Nothing; }

        // Ordinal set of product ids whose entitlement reports no access; a product absent from
        // the entitlements list is not in it, so its install is left alone.
        var lost = me.Entitlements
            .Where(e => !e.Access)
            .Select(e => e.ProductId)
            .ToHashSet(StringComparer.Ordinal);

        // Only ledger rows whose id is in that set qualify; e.g. ledger {A, B, C} with lost {B, D}
        // gives due [B], and B is dropped again if WindowsUtilityInstaller claims it.
        var due = _db.GetAllInstalls().Select(i => i.ProductId)
            .Where(lost.Contains)
            .Where(id => !WindowsUtilityInstaller.IsSupportedProduct(id))
            .ToList();
        if (due.Count == 0) return Nothing;

        var nt8 = _nt8.Detect();
        // The deferred result carries the full due list so the caller can report what is waiting;
        // nothing is deleted in this branch.
        if (nt8.IsRunning)
        {
            _log.Information("Auto-uninstall deferred: NT8 running, {Count} product(s) to remove", due.Count);
            return new AutoUninstallResult(AutoUninstallOutcome.DeferredNt8Running, due);
        }

        var removed = new List<string>();
        var anyFailed = false;
        foreach (var productId in due)
        {
            try
            {
                // The Path from the same detection is the root against which backup-relative paths
                // are computed.
                RemoveProduct(productId, nt8.Path);
                removed.Add(productId);
            }
            catch (Exception ex)
            {
                anyFailed = true;
                _log.Error(ex, "Auto-uninstall failed for {Product}", productId);
            }
        }

        // Every due product either lands in removed or sets anyFailed, so zero removals here means
        // each one threw and the result is Failed with the whole due list; otherwise only the
        // removed ids are returned, labelled Failed if any other product threw.
        if (removed.Count == 0)
            return anyFailed ? new AutoUninstallResult(AutoUninstallOutcome.Failed, due) : Nothing;

        return new AutoUninstallResult(
            anyFailed ? AutoUninstallOutcome.Failed : AutoUninstallOutcome.Removed, removed);
    }

    /// <summary>
    /// Backs up, deletes file-backed product artifacts, and drops the install
    /// ledger row -- so the product no longer appears installed locally.
    /// </summary>
    private void RemoveProduct(string productId, string nt8Root)
    {
        // Files no longer on disk are skipped for backup and deletion, but the ledger row is still
        // removed.
        var files = _db.GetInstalledFiles(productId);
        var toBackup = files
            .Where(File.Exists)
            .Select(f => (full: f, rel: RelativeTo(nt8Root, f)))
            .ToList();

        // The backup runs before any delete; if it throws, the exception reaches RunAsync's catch
        // and no file of this product is removed.
        if (toBackup.Count > 0) _backup.CreateBackup(productId, toBackup);

        foreach (var f in files)
            if (File.Exists(f)) File.Delete(f);

        _db.RemoveInstall(productId);
        _log.Information("Auto-uninstalled {Product} ({Count} file(s))", productId, files.Count);
    }

    /// <summary>Returns the path of file relative to root, or just the file name if that fails.</summary>
    private static string RelativeTo(string root, string fullPath)
    {
        // GetRelativePath throws on an empty or null root, in which case the file is stored flat
        // in the backup directory under its bare name.
        try { return Path.GetRelativePath(root, fullPath); }
        catch { return Path.GetFileName(fullPath); }
    }

    /// <summary>
    /// Shared empty result returned for every no-op outcome.
    /// </summary>
    private static readonly AutoUninstallResult Nothing =
        new(AutoUninstallOutcome.None, Array.Empty<string>());
}

/*
 * Answers which version of a product is really installed: the LocalDb row counts only while
 * every file recorded for it is still on disk.
 */
namespace SELTAVEX.ControlCenter.Services;

public sealed class InstallStateVerifier : IInstallStateVerifier
{
    private readonly ILocalDb _db;
    private readonly Serilog.ILogger _log;

    public InstallStateVerifier(ILocalDb db, Serilog.ILogger? log = null)
    {
        _db = db;
        _log = log ?? Serilog.Log.ForContext<InstallStateVerifier>();
    }

    /// <summary>Null when there is no row, or when a recorded file has gone missing.</summary>
    public InstalledRecord? GetVerifiedInstall(string productId)
    {
        var record = _db.GetInstall(productId);
        if (record is null) return null;
        var missing = _db.GetInstalledFiles(productId).Where(f => !File.Exists(f)).ToList();
        if (missing.Count == 0) return record;
        _log.Warning("{Product} {Version} is recorded but {Count} file(s) are missing", productId, record.Version, missing.Count);
        return null;
    }
}

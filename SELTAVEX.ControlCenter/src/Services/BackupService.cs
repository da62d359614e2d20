/*
 * Copies files into per-product, per-run backup folders and copies them back on restore.
 * CreateBackup creates a UTC-timestamped directory under the backup root, mirrors each file at its
 * given relative path and returns a BackupRecord pairing original and backup paths. Restore walks
 * that record in the opposite direction. Neither method deletes anything.
 */
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>
/// Backs up files before install/uninstall under
/// %LOCALAPPDATA%\IxbeLio\Backups\{productId}\{yyyy}-{MM}-{dd}T{HH}{mm}{ss}Z\...,
/// preserving the path relative to the NT8 user directory.
/// </summary>
public sealed class BackupService : IBackupService
{
    private readonly Serilog.ILogger _log;
    private readonly string _backupRoot;

    /// <summary>
    /// Creates a backup service. When <paramref name="backupRoot"/> is null,
    /// backups go under %LOCALAPPDATA%\IxbeLio\Backups\.
    /// </summary>
    public BackupService(string? backupRoot = null, Serilog.ILogger? log = null)
    {
        _log = log ?? Serilog.Log.ForContext<BackupService>();
        // A caller-supplied root is used as given; only null selects the per-user default.
        _backupRoot = backupRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxbeLio", "Backups");
    }

    /// <summary>
    /// Copies each file into a timestamped backup directory and returns a
    /// <see cref="BackupRecord"/> describing every backed-up file.
    /// </summary>
    /// <param name="productId">Used as the subdirectory under the backup root.</param>
    /// <param name="files">
    /// Each item is a (full absolute path, path relative to NT8 root) pair.
    /// The relative path determines where each file lands inside the backup
    /// directory.
    /// </param>
    public BackupRecord CreateBackup(string productId, IEnumerable<(string fullPath, string relativePath)> files)
    {
        // The stamp has one-second resolution, so two backups of one product in the same second
        // share a directory and a later copy of the same relative path overwrites the earlier one.
        var stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHHmmssZ");
        var dir = Path.Combine(_backupRoot, productId, stamp);
        Directory.CreateDirectory(dir);

        var backedUp = new List<BackedUpFile>();
        foreach (var (full, rel) in files)
        {
            // Files that vanished before copying are skipped and left out of the record, so the
            // record lists only what was actually copied.
            if (!File.Exists(full)) continue;
            var dest = Path.Combine(dir, rel);
            // Intermediate folders from the relative path, e.g. bin\Custom\X.dll, are created
            // under the run directory before the copy.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(full, dest, overwrite: true);
            backedUp.Add(new BackedUpFile(full, dest));
        }

        _log.Information("Backup {ProductId} -> {Dir} ({Count} files)", productId, dir, backedUp.Count);
        return new BackupRecord(dir, backedUp);
    }

    /// <summary>Copies each backed-up file that still exists back to its original path, overwriting if needed.</summary>
    public void Restore(BackupRecord record)
    {
        foreach (var f in record.Files)
        {
            // Backup copies deleted since the backup was taken are skipped without error.
            if (!File.Exists(f.BackupPath)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(f.OriginalPath)!);
            File.Copy(f.BackupPath, f.OriginalPath, overwrite: true);
        }

        _log.Information("Restored {Count} files from {Dir}", record.Files.Count, record.BackupDir);
    }
}

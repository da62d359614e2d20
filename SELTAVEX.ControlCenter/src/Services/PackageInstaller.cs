/*
 * Installs an NT8 or MT5 library package zip: reads and validates its manifest.json, checks
 * every claimed file's size and SHA-256, backs up the files it will replace, copies the files
 * under the platform folder (NinjaTrader 8's user folder, or the MT5 data folder for mt5-
 * packages) and records the install and its files in LocalDb. Any failure restores the backup
 * and removes the files it wrote.
 */
using System.IO.Compression;
using System.Text.Json;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

public sealed class PackageInstaller : IPackageInstaller
{
    private readonly ILocalDb _db;
    private readonly INt8Detector _nt8;
    private readonly IMt5Detector _mt5;
    private readonly IChecksumService _checksum;
    private readonly IManifestValidator _validator;
    private readonly IBackupService _backup;
    private readonly Version _launcherVersion;
    private readonly Serilog.ILogger _log;

    public PackageInstaller(ILocalDb db, INt8Detector nt8, IMt5Detector mt5, IChecksumService checksum,
        IManifestValidator validator, IBackupService backup, Version? launcherVersion = null, Serilog.ILogger? log = null)
    {
        _db = db; _nt8 = nt8; _mt5 = mt5; _checksum = checksum; _validator = validator; _backup = backup;
        // The version falls back from the given value to the assembly version, and then to 1.0.0
        // when the assembly has none.
        _launcherVersion = launcherVersion ?? typeof(PackageInstaller).Assembly.GetName().Version ?? new Version(1, 0, 0);
        _log = log ?? Serilog.Log.ForContext<PackageInstaller>();
    }

    /// <summary>
    /// Platform-only artifacts are the templates/ files NinjaTrader keeps for its own UI; the
    /// library leaves them out when asked to.
    /// </summary>
    public Task<InstallResult> InstallAsync(string zipPath, string? expectedProductId = null,
        bool consentAlreadyGranted = false, bool applyPlatformOnlyArtifacts = true) => Task.Run(() =>
    {
        // These are declared outside the try so the catch can name the product, restore the backup
        // and delete written files.
        Manifest? manifest = null;
        BackupRecord? backup = null;
        var written = new List<string>();
        try
        {
            // The archive stays open for the whole install, because files are extracted from it
            // after all checks pass.
            using var archive = ZipFile.OpenRead(zipPath);
            var entry = archive.GetEntry("manifest.json") ?? throw new InvalidDataException("The package has no manifest.json.");
            using (var stream = entry.Open())
                manifest = JsonSerializer.Deserialize<Manifest>(stream) ?? throw new InvalidDataException("The manifest is empty.");
            // Validation failures throw and land in the catch, before anything is backed up or
            // written.
            _validator.Validate(manifest, expectedProductId, _launcherVersion);
            var isMt5 = ManifestValidator.IsMt5Package(manifest.Type);
            var root = isMt5 ? _mt5.Detect().DataPath : _nt8.Detect().Path;
            // When platform-only artifacts are off, destinations under templates/ are dropped,
            // matched after backslashes become slashes. For example, "templates\Foo.xml" is left
            // out, but "Templates/Foo.xml" is kept because the match is case-sensitive.
            var files = manifest.Files
                .Where(f => applyPlatformOnlyArtifacts || !f.Destination.Replace('\\', '/').StartsWith("templates/", StringComparison.Ordinal))
                .ToList();
            // Every kept file is checked against its manifest size and SHA-256 before any backup
            // or write. A bad entry therefore fails with the platform folder untouched.
            foreach (var file in files)
            {
                var source = archive.GetEntry(file.Source) ?? throw new InvalidDataException($"The package is missing {file.Source}.");
                if (source.Length != file.Size) throw new InvalidDataException($"{file.Source} does not match its manifest size.");
                using var stream = source.Open();
                if (!string.Equals(_checksum.ComputeSha256(stream), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{file.Source} failed its SHA-256 check.");
            }
            // Each destination is joined to the platform root and resolved to a full path. These
            // paths are the ones backed up, written, recorded and later deleted on uninstall.
            var targets = files.Select(f => (file: f, path: Path.GetFullPath(Path.Combine(root, f.Destination.Replace('\\', '/'))))).ToList();
            // The backup is taken before the first write, so files that get replaced can be
            // restored.
            backup = _backup.CreateBackup(manifest.ProductId, targets.Select(t => (t.path, t.file.Destination)));
            foreach (var (file, path) in targets)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The path is recorded before extraction, so a partly written file is still
                // cleaned up in the catch.
                written.Add(path);
                archive.GetEntry(file.Source)!.ExtractToFile(path, overwrite: true);
            }
            // The SHA-256 stored is of the whole zip, not of any single file.
            _db.RecordInstall(manifest.ProductId, manifest.Version, DateTime.UtcNow, manifest.ProductName,
                Path.GetFileName(zipPath), _checksum.ComputeSha256(zipPath), root, manifest.Type);
            // These recorded paths are what InstallStateVerifier checks on disk and what
            // ProductUninstaller deletes.
            _db.RecordInstalledFiles(manifest.ProductId, targets.Select(t => t.path).ToList());
            _log.Information("Installed {Product} {Version} ({Count} file(s))", manifest.ProductId, manifest.Version, targets.Count);
            // A restart is flagged for NinjaTrader 8 packages only.
            return new InstallResult(true, $"Installed {manifest.ProductName ?? manifest.ProductId} {manifest.Version}.",
                manifest.ProductId, manifest.Version, RestartRequired: !isMt5);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Package install failed; restoring");
            // Written files with no backup entry were new and are deleted. Files that were backed
            // up are left for Restore to overwrite. Since writes only start after the backup
            // exists, written is empty whenever backup is null.
            foreach (var path in written)
                if (backup?.Files.Any(f => string.Equals(f.OriginalPath, path, StringComparison.OrdinalIgnoreCase)) != true && File.Exists(path))
                    File.Delete(path);
            if (backup is not null) _backup.Restore(backup);
            // If the manifest was never read, the result falls back to the expected product id.
            return new InstallResult(false, "Installation failed: " + ex.Message, manifest?.ProductId ?? expectedProductId!, manifest?.Version!);
        }
    });
}

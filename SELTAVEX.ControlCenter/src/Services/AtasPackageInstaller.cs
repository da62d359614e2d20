/*
 * Installs and removes one product's indicator DLL and its signed sound files for the ATAS X
 * trading platform, treating each operation as all or nothing. The installer checks the zip
 * layout, the manifest signature and an optional catalog release. It stages and hashes the DLL
 * bytes, then checks detection, tracked ownership and any prior signed manifest before it moves
 * files, writes the manifest and records database rows. The uninstaller starts from the database
 * rows and the installed signed manifest, backs up and deletes the DLL, removes sounds, deletes
 * the manifest and drops the rows. Both hold the shared AtasInstallPaths.OperationLock on a worker
 * thread, and each sets a flag per completed step so that its catch block undoes only those steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SELTAVEX.Shared;
using SELTAVEX.ControlCenter.Models;
using Serilog;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Installs one signed SELTAVEX ATAS X product into the authenticated user's Indicators folder.</summary>
/// <remarks>The same public ATAS installation identity is shared by every current indicator.
/// Products may have different internal IDs, assemblies, and indicator names, so duplicate indicators are
/// rejected instead of overwriting or deleting files owned by a different product.</remarks>
public sealed class AtasPackageInstaller : IAtasPackageInstaller, IPackageInstaller
{
    private readonly IAtasDetector _detector;
    private readonly IChecksumService _checksum;
    private readonly IManifestSignatureVerifier _signatures;
    private readonly ILocalDb _db;
    /// <summary>
    /// Passed unchanged to every AtasInstallPaths built here; null is forwarded as-is.
    /// </summary>
    private readonly string? _stateRoot;
    /// <summary>
    /// Given to the manifest validator, which compares it with the package's minimum launcher
    /// requirement.
    /// </summary>
    private readonly Version _launcherVersion;
    private readonly ILogger _log;
    private readonly AtasProductArtifact _artifact;
    /// <summary>
    /// When set, the signed package must match this catalog entry exactly, including the size and
    /// SHA-256 of the zip itself.
    /// </summary>
    private readonly AtasBetaRelease? _expectedRelease;

    public AtasPackageInstaller(IAtasDetector detector, IChecksumService checksum,
        IManifestSignatureVerifier signatures, ILocalDb db, string? stateRoot = null,
        Version? launcherVersion = null, ILogger? log = null,
        string? productId = null, AtasProductArtifact? artifact = null,
        AtasBetaRelease? expectedRelease = null)
    {
        _detector = detector; _checksum = checksum; _signatures = signatures; _db = db;
        _stateRoot = stateRoot;
        // Fallback order is the explicit argument, then this assembly's version, then 1.0.0 if the
        // assembly has none.
        _launcherVersion = launcherVersion ?? typeof(AtasPackageInstaller).Assembly.GetName().Version ?? new Version(1, 0, 0);
        _log = log ?? Log.ForContext<AtasPackageInstaller>();
        // An explicit artifact takes precedence over a product ID lookup, and it is validated once
        // here so Install can rely on its file, assembly and key fields.
        _artifact = AtasProductArtifacts.Validate(artifact ?? AtasProductArtifacts.Get(productId ?? "seltavex-core"));
        _expectedRelease = expectedRelease;
    }

    /// <summary>Runs the complete install on a worker thread so the UI cannot block on network stores or IO.</summary>
    public Task<InstallResult> InstallAsync(string zipPath, string? expectedProductId = null, bool silent = false)
        => Task.Run(() =>
        {
            // OperationLock is static, so installs and uninstalls from any instance in this
            // process run one at a time and cannot interleave file or database changes.
            lock (AtasInstallPaths.OperationLock)
                return Install(zipPath, expectedProductId);
        });

    /// <summary>The library installer's form: ATAS packages carry no platform-only artifacts and need no consent step.</summary>
    Task<InstallResult> IPackageInstaller.InstallAsync(string zipPath, string? expectedProductId, bool consentAlreadyGranted, bool applyPlatformOnlyArtifacts)
        => InstallAsync(zipPath, expectedProductId);

    /// <summary>
    /// Never throws for install problems: every exception is caught, the completed steps are
    /// undone, and a failed InstallResult carries the message.
    /// </summary>
    private InstallResult Install(string zipPath, string? expectedProductId)
    {
        // These locals stay null or false until their step runs, and the catch block reads them to
        // decide what to undo.
        AtasInstallPaths? paths = null;
        Manifest? manifest = null;
        AtasSoundTransaction? sound = null;
        Manifest? previousManifest = null;
        string? pending = null;
        string? previousBackup = null;
        string? previousManifestText = null;
        InstalledRecord? previousRecord = null;
        IReadOnlyList<string> previousFiles = Array.Empty<string>();
        var moved = false;
        var ownershipChanged = false;
        var recordChanged = false;
        // A unique temp file per call, created with CreateNew and always removed in the finally
        // block.
        var extracted = Path.Combine(Path.GetTempPath(), $"seltavex-atas-{Guid.NewGuid():N}.payload");
        try
        {
            if (!File.Exists(zipPath)) throw new FileNotFoundException("ATAS package not found.", zipPath);
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Allows the manifest, the DLL and at most one more entry; for example
                // manifest.json plus the DLL plus one WAV gives 3 and passes, while duplicate
                // names fail the exactly-one counts.
                if (archive.Entries.Count is < 2 or > 3 || archive.Entries.Count(e => e.FullName == "manifest.json") != 1 || archive.Entries.Count(e => e.FullName == _artifact.DllFileName) != 1)
                    throw new InvalidDataException("ATAS packages must contain only manifest.json and " + _artifact.DllFileName + " at the package root.");
                var manifestEntry = archive.GetEntry("manifest.json")!;
                // Rejects an empty manifest and anything above 131,072 bytes before reading it
                // into memory.
                if (manifestEntry.Length <= 0 || manifestEntry.Length > 131_072) throw new InvalidDataException("Invalid manifest size.");
                string manifestText;
                using (var reader = new StreamReader(manifestEntry.Open())) manifestText = reader.ReadToEnd();
                manifest = AtasManifestValidator.Parse(manifestText);
                new AtasManifestValidator(_artifact).Validate(manifest, expectedProductId, _launcherVersion);
                // The signature is checked against the exact text read from the archive, not a
                // re-serialised form, so any byte change fails.
                if (!_signatures.Verify(manifestText, manifest.Signature))
                    throw new InvalidDataException("Manifest signature failed verification.");
                // Every field must match, and the whole zip is re-hashed from disk, so a validly
                // signed but different release is still refused.
                if (_expectedRelease is not null && (_expectedRelease.ProductId != manifest.ProductId ||
                    _expectedRelease.Version != manifest.Version || _expectedRelease.MinLauncherVersion != manifest.MinLauncherVersion ||
                    _expectedRelease.TargetFramework != manifest.Compatibility.Tfm ||
                    new FileInfo(zipPath).Length != _expectedRelease.PackageSize ||
                    !HashEquals(zipPath, _expectedRelease.PackageSha256)))
                    throw new InvalidDataException("The signed package does not match the selected authenticated catalog release.");
                // Each signed file claim must name exactly one entry and no unclaimed entry may
                // exist; for example 2 claims require exactly 3 entries.
                if (archive.Entries.Count != manifest.Files.Count + 1 || manifest.Files.Any(f => archive.Entries.Count(e => e.FullName == f.Source) != 1) ||
                    archive.Entries.Any(e => e.FullName != "manifest.json" && !manifest.Files.Any(f => f.Source == e.FullName)))
                    throw new InvalidDataException("ATAS packages must contain only manifest.json and their required signed DLL and WAV claims.");
                // The first claim is used as the DLL claim; the remaining claims are handed to the
                // sound transaction later.
                var dllClaim = manifest.Files[0];
                var dll = archive.GetEntry(_artifact.DllFileName)!;
                // The declared entry length is compared before any bytes are written.
                if (dll.Length != dllClaim.Size) throw new InvalidDataException("DLL size does not match the signed manifest.");
                // Stage the exact verified bytes once; no code reads an archive entry a second time.
                using (var source = dll.Open())
                using (var output = new FileStream(extracted, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) forces the bytes to disk before they are hashed, so later checks
                    // read what was stored.
                    source.CopyTo(output);
                    output.Flush(true);
                }
                // Size and hash are checked on the staged copy, and only then is the assembly
                // inspected, so nothing unverified is loaded for inspection.
                VerifyBytes(extracted, dllClaim);
                AtasAssemblyInspector.Validate(extracted, _artifact);
                var detection = _detector.Detect();
                if (!detection.IsCompatible) throw new InvalidDataException(detection.Error ?? "A compatible net10.0 ATAS X installation is required.");
                // Checked after compatibility; this is the first of three running checks, with
                // later ones just before files change.
                if (detection.IsRunning) throw new InvalidOperationException("Please close ATAS X before installing, updating, or uninstalling " + _artifact.Name + ".");
                paths = new AtasInstallPaths(detection, _stateRoot, _artifact);
                // Reserve the generic package identity before reading or modifying any other evidence.
                var requestedDestinations = manifest.Files.Select(f => paths.FileDestination(f.Destination)).ToArray();
                // Fails if a different tracked installation already owns any of these
                // destinations.
                paths.RejectOtherTrackedOwner(_db, requestedDestinations);
                if (File.Exists(paths.ManifestPath))
                {
                    (previousManifest, var previousArtifact) = AtasInstalledEvidence.Read(paths.ManifestPath, _signatures, _artifact.ProductId);
                    // An update may change version and files but not the signed DLL, assembly or
                    // indicator identity recorded in the installed manifest.
                    if (!AtasManifestValidator.SameIdentity(previousArtifact, _artifact))
                        throw new InvalidDataException("An update cannot change the product's signed DLL, assembly, or indicator identity.");
                }
                paths.RejectDuplicateIndicators();
                if (Directory.Exists(paths.Destination)) throw new InvalidDataException("Assembly conflict: the DLL destination is a directory.");
                // Stays null for a fresh install; otherwise it holds the current DLL hash, which
                // is re-checked before replacement.
                string? original = null;
                if (File.Exists(paths.Destination))
                {
                    AtasAssemblyInspector.Validate(paths.Destination, _artifact);
                    original = _checksum.ComputeSha256(paths.Destination);
                }
                previousRecord = _db.GetInstall(_artifact.InstallationKey);
                previousFiles = _db.GetInstalledFiles(_artifact.InstallationKey);
                previousManifestText = File.Exists(paths.ManifestPath) ? File.ReadAllText(paths.ManifestPath) : null;
                // Without a previous signed manifest, only the DLL path is treated as previously
                // owned.
                var previousDestinations = previousManifest is null
                    ? [paths.Destination]
                    : previousManifest.Files.Select(f => paths.FileDestination(f.Destination)).ToArray();
                // Rows tracked at other paths, such as another trading profile, block the update
                // rather than leaving those files orphaned.
                if (previousFiles.Count > 0 && !AtasInstallPaths.SameFiles(previousFiles, previousDestinations))
                    throw new InvalidDataException("The previous ATAS install is tracked at a different destination; select the original trading profile before updating.");
                // Existing rows without a manifest on disk are accepted only when the registered
                // artifact for this product has the same identity as the configured one.
                if ((previousRecord is not null || previousFiles.Count > 0) && previousManifestText is null &&
                    (!AtasProductArtifacts.TryGet(_artifact.ProductId, out var missingEvidenceArtifact) ||
                     !AtasManifestValidator.SameIdentity(missingEvidenceArtifact, _artifact)))
                    throw new InvalidDataException("Signed ATAS ownership evidence is missing; the generic product cannot be retargeted or updated safely.");
                sound = new AtasSoundTransaction(paths, _checksum);
                // New sound claims and the previous manifest's sound claims are staged together,
                // so Apply can add, replace or remove sounds and Rollback can reverse them.
                sound.StageInstall(archive, manifest!.Files.Skip(1).ToArray(), previousManifest?.Files.Skip(1).ToArray() ?? Array.Empty<ManifestFile>());
                Directory.CreateDirectory(paths.Indicators);
                // The pending copy sits in the Indicators folder itself, so the final File.Move is
                // a move within one directory.
                pending = Path.Combine(paths.Indicators, $"{_artifact.AssemblyName}-{Guid.NewGuid():N}.pending");
                File.Copy(extracted, pending);
                // The copy is verified and inspected again, because it is the file that becomes
                // the installed DLL.
                VerifyBytes(pending, dllClaim);
                AtasAssemblyInspector.Validate(pending, _artifact);
                // Duplicate and running checks repeat right before any change, since either could
                // have changed during staging.
                paths.RejectDuplicateIndicators();
                if (_detector.Detect().IsRunning) throw new InvalidOperationException("ATAS X started during staging; close ATAS X and retry.");
                if (original is not null)
                {
                    // The installed DLL must still hash to the value read earlier, or nothing is
                    // replaced.
                    if (!File.Exists(paths.Destination) || !HashEquals(paths.Destination, original))
                        throw new IOException("The installed DLL changed during staging; no replacement was made.");
                    // A backup is needed only when the installed DLL differs from the signed one;
                    // an identical DLL is kept as it is.
                    if (!string.Equals(original, dllClaim.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        previousBackup = paths.NewBackupPath(".dll");
                        File.Copy(paths.Destination, previousBackup);
                        // Both the backup and the live file are re-hashed to prove the backup is
                        // an exact copy and the source did not change while copying.
                        if (!HashEquals(previousBackup, original) || !HashEquals(paths.Destination, original))
                            throw new IOException("The installed DLL changed during backup; no replacement was made.");
                    }
                }
                else if (File.Exists(paths.Destination)) throw new IOException("A DLL appeared at the destination during staging; no replacement was made.");
                // True when the installed DLL already has the signed hash; then no move happens,
                // the pending copy is deleted in finally, and the message says Verified existing.
                var keepExisting = original is not null && string.Equals(original, dllClaim.Sha256, StringComparison.OrdinalIgnoreCase);
                if (!keepExisting)
                {
                    // Overwrite is allowed only when an original existed, so a file appearing at a
                    // fresh destination makes the move fail.
                    File.Move(pending, paths.Destination, original is not null);
                    moved = true;
                    VerifyBytes(paths.Destination, dllClaim);
                }
                // Sounds, then the manifest, then the database rows; each flag is set before its
                // step, so a step that fails partway is still undone.
                sound.Apply();
                ownershipChanged = true;
                paths.WriteManifest(manifestText);
                recordChanged = true;
                // The stored hash is of the zip file, while the log line below records the DLL
                // hash.
                _db.RecordInstall(_artifact.InstallationKey, manifest.Version, DateTime.UtcNow,
                    manifest.ProductName, Path.GetFileName(zipPath), _checksum.ComputeSha256(zipPath), paths.Indicators, "atas-x-indicator", _artifact.ProductId + ":atas-x:" + manifest.Version);
                _db.RecordInstalledFiles(_artifact.InstallationKey, requestedDestinations);
                _log.Information("ATAS X {Product} {Version} installed; final DLL SHA256={Sha256}", _artifact.Name, manifest.Version, dllClaim.Sha256);
                return new InstallResult(true,
                    $"{(keepExisting ? "Verified existing" : "Installed")} {_artifact.Name} {manifest.Version} for ATAS X. File integrity is verified. " +
                    "Open a connected ATAS chart to confirm indicator loading and license access.",
                    manifest.ProductId, manifest.Version, false);
            }
        }
        catch (Exception ex)
        {
            // The catch block undoes steps in reverse order: sounds, then the DLL, then the
            // manifest, then the database rows.
            _log.Warning(ex, "ATAS install rejected or failed; restoring pre-install state");
            var message = "";
            // A sound rollback failure is only added to the message, so DLL, manifest and record
            // restoration still run.
            try { sound?.Rollback(); }
            catch (Exception restoreEx) { message = $" Sound rollback needs recovery: {restoreEx.Message}. Backups: {paths?.Backups}."; }
            try
            {
                if (paths is not null)
                {
                    if (moved)
                    {
                        // A move without a previous backup means a fresh install or an identical
                        // original, so the new DLL is deleted.
                        if (previousBackup is null) File.Delete(paths.Destination);
                        else
                        {
                            // The backup is copied to a pending file and moved over the
                            // destination, so the backup file itself stays available for recovery.
                            var restore = Path.Combine(paths.Indicators, $"{_artifact.AssemblyName}-{Guid.NewGuid():N}.pending");
                            try { File.Copy(previousBackup, restore); File.Move(restore, paths.Destination, true); }
                            finally { if (File.Exists(restore)) File.Delete(restore); }
                        }
                    }
                    if (ownershipChanged)
                    {
                        // Without previous manifest text, the newly written manifest is deleted;
                        // otherwise the old signed text is written back.
                        if (previousManifestText is null) File.Delete(paths.ManifestPath);
                        else paths.WriteManifest(previousManifestText);
                    }
                    if (recordChanged) AtasInstallPaths.RestoreRecord(_db, previousRecord, previousFiles, _artifact);
                }
            }
            catch (Exception restoreEx)
            {
                _log.Error(restoreEx, "ATAS rollback needs recovery");
                // The message lists the previous DLL backup path so the user can recover by hand.
                message += $" Rollback needs recovery: {restoreEx.Message}. Backup: {previousBackup ?? "none"}.";
            }
            // Product ID and version are filled only if the manifest was parsed before the
            // failure.
            return new InstallResult(false, "ATAS installation failed: " + ex.Message + message, manifest?.ProductId, manifest?.Version, false);
        }
        finally
        {
            sound?.Dispose();
            // After a successful move the pending file no longer exists, so TryDelete finds
            // nothing; otherwise the unused copy is removed here.
            TryDelete(extracted);
            if (pending is not null) TryDelete(pending);
        }
    }

    /// <summary>
    /// Size is compared before hashing, so a wrong-length file fails without being read in full.
    /// </summary>
    private void VerifyBytes(string path, ManifestFile claim)
    {
        var info = new FileInfo(path);
        if (info.Length != claim.Size) throw new InvalidDataException("DLL size does not match the signed manifest.");
        if (!HashEquals(path, claim.Sha256)) throw new InvalidDataException("DLL SHA256 does not match the signed manifest.");
    }

    /// <summary>
    /// The comparison ignores case, so upper- and lowercase hex hashes match.
    /// </summary>
    private bool HashEquals(string path, string hash)
        => string.Equals(_checksum.ComputeSha256(path), hash, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cleanup errors are swallowed so that they never replace the real install or uninstall
    /// result.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}

/// <summary>Removes only the signed generic SELTAVEX ATAS X artifact matching the current signed manifest.</summary>
public sealed class AtasProductUninstaller : IAtasProductUninstaller
{
    private readonly IAtasDetector _detector;
    private readonly IChecksumService _checksum;
    private readonly ILocalDb _db;
    private readonly string? _stateRoot;
    private readonly ILogger _log;
    private readonly AtasProductArtifact _artifact;
    private readonly IManifestSignatureVerifier _signatures;

    public AtasProductUninstaller(IAtasDetector detector, IChecksumService checksum, ILocalDb db,
        string? stateRoot = null, ILogger? log = null, string? productId = null, AtasProductArtifact? artifact = null,
        IManifestSignatureVerifier? signatures = null)
    { _detector = detector; _checksum = checksum; _db = db; _stateRoot = stateRoot; _log = log ?? Log.ForContext<AtasProductUninstaller>(); _artifact = AtasProductArtifacts.Validate(artifact ?? AtasProductArtifacts.Get(productId ?? "seltavex-core")); _signatures = signatures ?? new RsaManifestSignatureVerifier(null, null); }

    /// <summary>
    /// The token is also passed to Task.Run, so a token cancelled before the task starts cancels
    /// the task without running Uninstall.
    /// </summary>
    public Task<UninstallResult> UninstallAsync(CancellationToken ct = default)
        => Task.Run(() =>
        {
            lock (AtasInstallPaths.OperationLock)
                return Uninstall(ct);
        }, ct);

    /// <summary>
    /// Cancellation is checked only before the DLL delete and before sounds are applied; once
    /// sounds are applied, the rest runs to completion or rolls back.
    /// </summary>
    private UninstallResult Uninstall(CancellationToken ct)
    {
        var artifact = _artifact;
        AtasInstallPaths? paths = null;
        AtasSoundTransaction? sound = null;
        Manifest? manifest = null;
        string? backup = null;
        string? previousManifest = null;
        // These rows are read outside the try block, so a database error here faults the task
        // instead of producing a failed result.
        var previousRecord = _db.GetInstall(artifact.InstallationKey);
        var previousFiles = _db.GetInstalledFiles(artifact.InstallationKey);
        var moved = false;
        var proofChanged = false;
        var recordChanged = false;
        try
        {
            var detection = _detector.Detect();
            // A running platform returns a failure before any change, so no rollback is needed.
            if (detection.IsRunning) return new UninstallResult(false, "Please close ATAS X before installing, updating, or uninstalling " + artifact.Name + ".", artifact.ProductId);
            paths = new AtasInstallPaths(detection, _stateRoot, artifact);
            // Tracked rows are the only authority for the installed generic identity.
            if (previousRecord is null && previousFiles.Count == 0)
                return new UninstallResult(true, artifact.Name + " is not installed for ATAS X by this Control Center.", artifact.ProductId);
            // When a signed manifest is installed, the artifact it proves replaces the configured
            // one, and its file list defines what is removed.
            if (File.Exists(paths.ManifestPath))
            {
                (manifest, artifact) = AtasInstalledEvidence.Read(paths.ManifestPath, _signatures, artifact.ProductId);
            }
            else
            {
                // A signed generic artifact may be either governed product. Reject an attacker-chosen DLL name.
                if (AtasProductArtifacts.TryGet(artifact.ProductId, out var genericArtifact)) artifact = genericArtifact;
                else throw new InvalidDataException("Signed ATAS ownership evidence is missing; the generic product cannot be removed safely.");
            }
            // Paths are rebuilt because the artifact may have changed, and with it the DLL
            // destination.
            paths = new AtasInstallPaths(detection, _stateRoot, artifact);
            var expectedPaths = manifest?.Files.Select(f => paths.FileDestination(f.Destination)).ToArray() ?? [paths.Destination];
            paths.RejectOtherTrackedOwner(_db, expectedPaths);
            // The tracked rows must name exactly the expected files, or another trading profile's
            // install would be touched.
            if (!AtasInstallPaths.SameFiles(previousFiles, expectedPaths))
                throw new InvalidDataException("The tracked ATAS destination does not match the actual trading user's Indicators folder; select the original trading profile.");
            if (Directory.Exists(paths.Destination)) throw new InvalidDataException("Assembly conflict: the DLL destination is a directory.");
            previousManifest = File.Exists(paths.ManifestPath) ? File.ReadAllText(paths.ManifestPath) : null;
            sound = new AtasSoundTransaction(paths, _checksum);
            // Sounds to remove are the manifest claims after the first; with no manifest, only the
            // DLL is removed.
            sound.StageUninstall(manifest?.Files.Skip(1).ToArray() ?? Array.Empty<ManifestFile>());
            if (File.Exists(paths.Destination))
            {
                AtasAssemblyInspector.Validate(paths.Destination, artifact);
                var current = _checksum.ComputeSha256(paths.Destination);
                backup = paths.NewBackupPath(".dll");
                File.Copy(paths.Destination, backup);
                // The backup is re-hashed before deletion, so a removal can always be restored
                // from an exact copy.
                if (!string.Equals(_checksum.ComputeSha256(backup), current, StringComparison.OrdinalIgnoreCase)) throw new IOException("The uninstall backup failed SHA256 verification.");
                ct.ThrowIfCancellationRequested();
                // A change to the live DLL since the backup was taken stops the removal.
                if (!string.Equals(_checksum.ComputeSha256(paths.Destination), current, StringComparison.OrdinalIgnoreCase)) throw new IOException("The installed DLL changed during uninstall; no removal was made.");
                if (_detector.Detect().IsRunning) throw new IOException("ATAS X started during uninstall; close it and retry.");
                File.Delete(paths.Destination);
                // Set only after the delete succeeds, so rollback restores the DLL only if it was
                // actually removed.
                moved = true;
            }
            ct.ThrowIfCancellationRequested();
            if (_detector.Detect().IsRunning) throw new IOException("ATAS X started during uninstall; close it and retry.");
            sound.Apply();
            // The flag is set only when a manifest existed and was deleted, which pairs with the
            // previousManifest text captured above.
            if (File.Exists(paths.ManifestPath)) { File.Delete(paths.ManifestPath); proofChanged = true; }
            // Set before RemoveInstall, so a partial removal of rows is still restored from the
            // rows read at the start.
            recordChanged = true;
            _db.RemoveInstall(artifact.InstallationKey);
            return new UninstallResult(true, "Uninstalled " + artifact.Name + " for ATAS X.", artifact.ProductId);
        }
        catch (Exception ex)
        {
            var message = "";
            try { sound?.Rollback(); }
            catch (Exception e) { message = $" Sound rollback needs recovery: {e.Message}. Backups: {paths?.Backups}."; }
            try
            {
                if (paths is not null)
                {
                    // The DLL is restored through a pending copy and a move, so the backup stays
                    // in place.
                    if (moved && backup is not null)
                    {
                        var restore = Path.Combine(paths.Indicators, $"{artifact.AssemblyName}-{Guid.NewGuid():N}.pending");
                        try { File.Copy(backup, restore); File.Move(restore, paths.Destination, true); }
                        finally { if (File.Exists(restore)) File.Delete(restore); }
                    }
                    if (proofChanged && previousManifest is not null) paths.WriteManifest(previousManifest);
                    if (recordChanged) AtasInstallPaths.RestoreRecord(_db, previousRecord, previousFiles, artifact);
                }
            }
            catch (Exception e)
            {
                // The backup path is reported so the removed DLL can be restored by hand.
                message += $" Rollback needs recovery: {e.Message}. Backup: {backup}.";
            }
            _log.Warning(ex, "ATAS uninstall failed");
            // The product ID reported is the one from the installed manifest when that manifest
            // was read.
            return new UninstallResult(false, "ATAS uninstall failed: " + ex.Message + message, artifact.ProductId);
        }
        finally { sound?.Dispose(); }
    }
}

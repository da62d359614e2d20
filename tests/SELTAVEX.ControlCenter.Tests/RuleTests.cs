/*
 * Tests three rules in isolation: PackageDownloadIntegrity on a downloaded file, ManifestValidator
 * on hand-built manifests, and PackageInstaller rollback when an update fails partway. Each test
 * works in its own temp folder, which Dispose removes. Sha gives the uppercase hex SHA-256 that
 * the manifests and checksums here compare against. The rollback test writes its zips in place
 * with JsonSerializer, so its manifest carries no signature.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.Tests;

/// <summary>The rules the library jobs rest on: download checksums, manifest validation, and rollback from backups.</summary>
public sealed class RuleTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("seltavex-rules-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    [Fact]
    public void Download_integrity_keeps_a_matching_file_and_deletes_a_mismatched_or_unproven_installer()
    {
        var path = Path.Combine(_temp, "package.zip");
        File.WriteAllText(path, "package");
        // The expected hash is lowercased and padded with spaces, and Verify still accepts it, so
        // case and surrounding whitespace are ignored.
        PackageDownloadIntegrity.Verify(path, " " + Sha(Encoding.UTF8.GetBytes("package")).ToLowerInvariant() + " ", requireChecksum: true);
        // When no checksum is given and none is required, the file is kept without a check.
        PackageDownloadIntegrity.Verify(path, null, requireChecksum: false);
        Assert.True(File.Exists(path));

        // A checksum that is given is checked even when none is required. On a mismatch, Verify
        // throws and deletes the file.
        Assert.Throws<InvalidDataException>(() => PackageDownloadIntegrity.Verify(path, Sha([1]), requireChecksum: false));
        Assert.False(File.Exists(path));
        var installer = Path.Combine(_temp, "setup.exe");
        File.WriteAllText(installer, "setup");
        // When a checksum is required and none is usable, Verify throws and deletes the installer
        // as well.
        Assert.Throws<InvalidDataException>(() => PackageDownloadIntegrity.Verify(installer, "", requireChecksum: true));
        Assert.False(File.Exists(installer));
    }

    [Fact]
    public void Manifest_validator_rejects_each_unsafe_or_unsupported_claim()
    {
        // Builds a manifest that is valid for Order Flow except for the one argument a case
        // changes. The hash "00" and size 1 are never compared with any content here.
        static Manifest With(string destination, string type = "nt8-indicator", string min = "1.0.0", string id = "seltavex-orderflow", int version = 1, string? second = null)
            => new(version, id, "Order Flow", "1.2.0", type, min,
                second is null ? [new ManifestFile("a.cs", destination, "00", 1)] : [new ManifestFile("a.cs", destination, "00", 1), new ManifestFile("b.cs", second, "00", 1)]);
        var validator = new ManifestValidator();
        var launcher = new Version(1, 0, 57);
        validator.Validate(With("bin/Custom/Indicators/a.cs"), "seltavex-orderflow", launcher);
        // An mt5-indicator passes with its file under MQL5, and null is accepted as the expected
        // product id.
        validator.Validate(With("MQL5/Indicators/a.ex5", "mt5-indicator") with { Files = [new ManifestFile("a.ex5", "MQL5/Indicators/a.ex5", "00", 1)] }, null, launcher);

        // Each entry breaks one rule: parent traversal, a rooted path, a drive-relative path, a
        // path outside bin/Custom, the wrong casing of bin, an .exe file, an mt5 type with an NT8
        // path, two destinations differing only in case, a minimum above 1.0.57, a different
        // product id, and manifest version 2.
        var rejected = new[]
        {
            With("bin/Custom/../a.cs"), With("/bin/Custom/a.cs"), With("C:bin/Custom/a.cs"), With("Indicators/a.cs"), With("BIN/Custom/a.cs"),
            With("bin/Custom/a.exe"), With("bin/Custom/a.cs", "mt5-indicator"), With("bin/Custom/a.cs", second: "bin/Custom/A.CS"),
            With("bin/Custom/a.cs", min: "1.1.0"), With("bin/Custom/a.cs", id: "seltavex-other"), With("bin/Custom/a.cs", version: 2),
        };
        foreach (var manifest in rejected)
            Assert.Throws<ManifestValidationException>(() => validator.Validate(manifest, "seltavex-orderflow", launcher));
    }

    [Fact]
    public async Task A_failed_update_restores_replaced_files_from_backup_and_records_nothing()
    {
        var documents = Path.Combine(_temp, "NinjaTrader 8");
        var custom = Directory.CreateDirectory(Path.Combine(documents, "bin", "Custom", "Indicators")).FullName;
        var existing = Path.Combine(custom, "A.cs");
        File.WriteAllText(existing, "old");
        // A directory named B.cs means that file cannot be written, so the second install fails
        // after reaching the files.
        Directory.CreateDirectory(Path.Combine(custom, "B.cs"));
        using var db = new LocalDb(Path.Combine(_temp, "launcher.db"));
        var installer = new PackageInstaller(db, new Nt8Detector(documents, () => false), new Mt5Detector(() => [], () => null, () => false),
            new ChecksumService(), new ManifestValidator(), new BackupService(Path.Combine(_temp, "backups")));

        // In this local zip builder, wrongSha replaces the hash declared for B.cs so that the
        // checksum check fails.
        string Package(string name, string? wrongSha = null)
        {
            var zip = Path.Combine(_temp, name);
            byte[] a = Encoding.UTF8.GetBytes("new A"), b = Encoding.UTF8.GetBytes("new B");
            var files = new[] { new ManifestFile("A.cs", "bin/Custom/Indicators/A.cs", Sha(a), a.Length), new ManifestFile("B.cs", "bin/Custom/Indicators/B.cs", wrongSha ?? Sha(b), b.Length) };
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            using (var stream = archive.CreateEntry("manifest.json").Open())
                JsonSerializer.Serialize(stream, new Manifest(1, "seltavex-orderflow", "Order Flow", "1.3.0", "nt8-indicator", "1.0.0", files));
            using (var stream = archive.CreateEntry("A.cs").Open()) stream.Write(a);
            using (var stream = archive.CreateEntry("B.cs").Open()) stream.Write(b);
            return zip;
        }

        // The hash mismatch is caught and A.cs keeps its old content.
        var mismatch = await installer.InstallAsync(Package("mismatch.zip", Sha([1])), "seltavex-orderflow");
        Assert.False(mismatch.Success);
        Assert.Contains("SHA-256", mismatch.Message);
        Assert.Equal("old", File.ReadAllText(existing));

        // The hashes now match, so the install reaches the blocked B.cs and fails, and A.cs must
        // come back from backup.
        var blocked = await installer.InstallAsync(Package("blocked.zip"), "seltavex-orderflow");
        Assert.False(blocked.Success);
        Assert.Equal("old", File.ReadAllText(existing));
        // The failed update leaves neither an install record nor any file records.
        Assert.Null(db.GetInstall("seltavex-orderflow"));
        Assert.Empty(db.GetInstalledFiles("seltavex-orderflow"));
    }
}

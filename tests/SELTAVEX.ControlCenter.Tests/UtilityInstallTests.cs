/*
 * Runs WindowsUtilityInstaller with its installer step replaced by a delegate that writes the
 * files an installer would leave. It then checks what the install recorded in a LocalDb kept under
 * a per-test temp folder. In the first test a matching receipt yields a verified record with
 * tracked files. In the second, a receipt checksum that differs from the assembly on disk fails
 * the install and leaves nothing recorded.
 */
using System.Text.Json;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.Tests;

/// <summary>
/// HeartBeat and GEX installs confirmed from what their installers leave on disk. Windows installers
/// don't run here, so the installer run is replaced by one that lays the files down.
/// </summary>
public sealed class UtilityInstallTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and database.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("seltavex-utility-").FullName;
    private readonly LocalDb _db;

    public UtilityInstallTests() => _db = new LocalDb(Path.Combine(_temp, "installs.db"));

    /// <summary>
    /// The database is disposed before the folder is deleted, so its file is released first.
    /// </summary>
    public void Dispose()
    {
        _db.Dispose();
        Directory.Delete(_temp, true);
    }

    private static Product Utility(string id, string version) =>
        new(id, id, "", "windows-utility", "stable", false, "", version, "Active", true);

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The file only has to exist at a path; the replaced run never executes it.
    /// </summary>
    private string Installer()
    {
        var path = Path.Combine(_temp, "setup.exe");
        File.WriteAllText(path, "setup");
        return path;
    }

    [Fact]
    public async Task HeartBeat_install_is_confirmed_from_its_install_root_and_records_its_tracked_files()
    {
        var root = Path.Combine(_temp, "HeartBeat");
        var common = Path.Combine(_temp, "ProgramData");
        var installer = new WindowsUtilityInstaller(_db, runInstaller: _ =>
        {
            Write(Path.Combine(root, "HeartBeat.exe"), "heartbeat");
            Write(Path.Combine(root, "Service", "SELTAVEX.HeartBeat.Service.exe"), "service");
            Write(Path.Combine(common, "SELTAVEX", "HeartBeat", "install-status.json"), "{}");
            // The receipt's executableSha256 comes from the exe just written, so it matches the
            // file the installer checks.
            var sha = new ChecksumService().ComputeSha256(Path.Combine(root, "HeartBeat.exe"));
            // The record later holds 2.4.0, the part before the plus, and takes InstalledAt from
            // installedUtc.
            Write(Path.Combine(root, "version.json"), JsonSerializer.Serialize(new { version = "2.4.0+build7", installedUtc = "2026-12-01T10:00:00Z", executableSha256 = sha }));
            // A zero result from the run is followed by a successful install here.
            return Task.FromResult(0);
        }) { HeartBeat = new HeartBeatInstallDiscovery(root, common) };

        // The product says 2.4, yet the record keeps the receipt's 2.4.0, so the version is read
        // from disk.
        var result = await installer.InstallAsync(Installer(), Utility("seltavex-heartbeat", "2.4"));

        Assert.True(result.Success, result.Message);
        var record = new InstallStateVerifier(_db).GetVerifiedInstall("seltavex-heartbeat")!;
        // The install root is the one handed to HeartBeatInstallDiscovery, and the time is kept as
        // UTC.
        Assert.Equal(("2.4.0", new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), root), (record.Version, record.InstalledAt, record.InstallRoot));
        // The expected order is root files first, then the service executable, then the status
        // file under the common folder.
        Assert.Equal(new[] { "HeartBeat.exe", "version.json", "SELTAVEX.HeartBeat.Service.exe", "install-status.json" },
            _db.GetInstalledFiles("seltavex-heartbeat").Select(Path.GetFileName));
    }

    [Fact]
    public async Task Gex_receipt_whose_assembly_checksum_does_not_match_fails_the_install()
    {
        var root = Path.Combine(_temp, "GEX");
        var release = Path.Combine(root, "releases", "1.0.0");
        var assembly = Path.Combine(_temp, "NinjaTrader 8", "bin", "Custom", "SELTAVEXGex.dll");
        var installer = new WindowsUtilityInstaller(_db, runInstaller: _ =>
        {
            // Every expected file is laid down, so only the assembly checksum can fail the check.
            foreach (var file in new[] { assembly, Path.Combine(root, "tools", "nssm.exe"), Path.Combine(release, "runtime", "python.exe"),
                Path.Combine(release, "app", "monitor.py"), Path.Combine(release, "app", "SeltavexGexServiceLicense.exe") })
                Write(file, "gex");
            Write(Path.Combine(root, "version.json"), JsonSerializer.Serialize(new
            {
                productId = "seltavex-gex", version = "1.0.0", nt8AssemblyPath = assembly, activeRelease = release, assemblySha256 = new string('0', 64)
            }));
            return Task.FromResult(0);
        }) { GexRoot = root };

        var result = await installer.InstallAsync(Installer(), Utility("seltavex-gex", "1.0.0"));

        Assert.False(result.Success);
        Assert.Equal("SELTAVEX GEX installed assembly failed its checksum check.", result.Message);
        // A failed checksum leaves no install record behind.
        Assert.Null(_db.GetInstall("seltavex-gex"));
    }
}

/*
 * Checks the jobs that run when the main window opens: the entitlement clean-up, the bridge
 * auto-install and the feed credential refresher. On builds one machine's services over temp
 * folders, and those services share a single LocalDb, Nt8Detector and BackupService. Open runs
 * AutoUninstaller before BridgeAutoInstaller, in that order every time. Tests call Open more than
 * once to see what a repeat opening, or an opening under another account, changes.
 */
using System.Text.Json;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.Tests;

/// <summary>What the start runs without a click: entitlement clean-up, bridge auto-install and the GEX feed credential.</summary>
public class StartJobsTests
{
    /// <summary>
    /// Backups is the same folder handed to BackupService, so tests can search it for the copies
    /// kept on removal.
    /// </summary>
    private sealed record Machine(LocalDb Db, Nt8Detector Nt8, BackupService Backup, PackageInstaller Packages, string Documents, string Backups);

    /// <summary>One machine's install services, as MainWindow builds them, over temp folders.</summary>
    private static Machine On(StubSession stub)
    {
        var documents = Path.Combine(stub.Temp, "NinjaTrader 8");
        Directory.CreateDirectory(Path.Combine(documents, "bin", "Custom"));
        var db = new LocalDb(Path.Combine(stub.Temp, "launcher.db"));
        var nt8 = new Nt8Detector(documents, () => false);
        var backup = new BackupService(Path.Combine(stub.Temp, "backups"));
        // PackageInstaller shares db, nt8 and backup with the other services, so the installs it
        // records are what AutoUninstaller and BridgeAutoInstaller read later.
        return new(db, nt8, backup, new PackageInstaller(db, nt8, new Mt5Detector(() => [], () => null, () => false), new ChecksumService(), new ManifestValidator(), backup),
            documents, Path.Combine(stub.Temp, "backups"));
    }

    /// <summary>MainWindow's reconciliation on opening: the clean-up, then the bridge.</summary>
    private static async Task<(AutoUninstallResult, BridgeAutoInstallOutcome)> Open(StubSession stub, Machine m)
        => (await new AutoUninstaller(stub.Api, m.Db, m.Nt8, m.Backup).RunAsync(),
            await new BridgeAutoInstaller(stub.Api, m.Packages, m.Db, m.Nt8).EnsureInstalledAsync());

    [Fact]
    public async Task Bridge_is_installed_on_the_first_opening_and_left_alone_on_the_second()
    {
        await using var stub = await StubSession.SignedInAsync();
        var m = On(stub);
        // The test owns the database and disposes it; StubSession only deletes the temp folder.
        using var db = m.Db;

        Assert.Equal(BridgeAutoInstallOutcome.Installed, (await Open(stub, m)).Item2);
        Assert.True(File.Exists(Path.Combine(m.Documents, "bin", "Custom", "AddOns", "SeltavexBridge.cs")));
        Assert.Equal("1.0.0", db.GetInstall(BridgeAutoInstaller.BridgeProductId)!.Version);
        // The second opening finds the bridge already recorded and reports NothingToDo without
        // touching the files.
        Assert.Equal(BridgeAutoInstallOutcome.NothingToDo, (await Open(stub, m)).Item2);
    }

    [Fact]
    public async Task Product_whose_entitlement_ended_is_removed_with_its_backup_kept_when_the_next_account_opens()
    {
        await using var stub = await StubSession.SignedInAsync();
        var m = On(stub);
        using var db = m.Db;
        var zip = Path.Combine(stub.Temp, "orderflow.zip");
        await stub.Api.DownloadPackageAsync("seltavex-orderflow", zip);
        // The product is installed directly so that it lands in the same database the clean-up
        // reads.
        Assert.True((await m.Packages.InstallAsync(zip, "seltavex-orderflow", consentAlreadyGranted: true, applyPlatformOnlyArtifacts: false)).Success);
        var indicator = Path.Combine(m.Documents, "bin", "Custom", "Indicators", "SeltavexOrderFlow.cs");
        // While the first account holds the entitlement, the clean-up removes nothing.
        Assert.Equal(AutoUninstallOutcome.None, (await Open(stub, m)).Item1.Outcome);

        stub.Auth.SignOut();
        // The assertions below show that this account is entitled to neither the order-flow
        // product nor the bridge.
        Assert.True((await stub.Auth.SignInAsync("newcomer@example.com", "newcomer-pass", false)).Success);
        var (cleanUp, bridge) = await Open(stub, m);

        Assert.Equal((AutoUninstallOutcome.Removed, "seltavex-orderflow"), (cleanUp.Outcome, Assert.Single(cleanUp.ProductIds)));
        Assert.False(File.Exists(indicator));
        Assert.Null(db.GetInstall("seltavex-orderflow"));
        // Exactly one copy of the indicator under the product's backup folder shows the file was
        // backed up before it was removed.
        Assert.Single(Directory.GetFiles(Path.Combine(m.Backups, "seltavex-orderflow"), "SeltavexOrderFlow.cs", SearchOption.AllDirectories));
        Assert.Equal(BridgeAutoInstallOutcome.NotEntitled, bridge);
        // Here the bridge is not entitled, yet its record survives, because this clean-up removed
        // only the order-flow product.
        Assert.NotNull(db.GetInstall(BridgeAutoInstaller.BridgeProductId));
    }

    [Fact]
    public async Task Feed_credential_is_written_while_consent_is_given_and_deleted_once_it_is_withdrawn()
    {
        await using var stub = await StubSession.SignedInAsync();
        var folder = Directory.CreateDirectory(Path.Combine(stub.Temp, "GEX", "Licenses", "user")).FullName;
        var feed = Path.Combine(folder, "feed.json");
        // The presence of feed.enabled is the consent; its content is left empty.
        File.WriteAllText(Path.Combine(folder, "feed.enabled"), "");
        // The email is read through a delegate on each tick, so it follows whoever is currently
        // signed in.
        using var refresher = new GexFeedCredentialRefresher(stub.Http, () => stub.Auth.Current?.Email, new FixedFingerprint().Compute(), feed);

        await refresher.TickAsync();

        var written = JsonDocument.Parse(File.ReadAllText(feed)).RootElement;
        // The token must be the prefix followed by exactly 64 lowercase hex characters.
        Assert.Matches("^gex1_[0-9a-f]{64}$", written.GetProperty("token").GetString());
        Assert.Equal(stub.Address + "/api/v1/gex/snapshot", written.GetProperty("endpoint").GetString());
        File.Delete(Path.Combine(folder, "feed.enabled"));
        // On the next tick without the marker, feed.json is deleted.
        await refresher.TickAsync();
        Assert.False(File.Exists(feed));
    }
}

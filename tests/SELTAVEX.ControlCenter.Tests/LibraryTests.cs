/*
 * Builds ToolsViewModel over temp NinjaTrader 8 and MT5 terminal folders plus the StubSession API,
 * then drives products through RunProductActionCommand. Library wires one Nt8Detector,
 * BackupService and ChecksumService into the package installer, uninstaller and utility installer,
 * and mt5 chooses which library is listed. LoadedLibrary adds a wait for the initial product load.
 * Each test opens its own LocalDb. Assertions check files on disk, database records and status
 * text together, because one action changes all three.
 */
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.ViewModels;

namespace SELTAVEX.ControlCenter.Tests;

/// <summary>The NT8 and MT5 libraries, joined as MainWindow joins them, over temp platform folders.</summary>
public class LibraryTests
{
    private static ToolsViewModel Library(StubSession stub, LocalDb db, bool mt5, ILicenseRefresher? license = null,
        Func<string, Task<int>>? runInstaller = null)
    {
        var documents = Path.Combine(stub.Temp, "NinjaTrader 8");
        // bin/Custom and MQL5 are created up front because the install paths checked below sit
        // beneath these folders.
        Directory.CreateDirectory(Path.Combine(documents, "bin", "Custom"));
        var terminal = Path.Combine(stub.Temp, "Terminal");
        Directory.CreateDirectory(Path.Combine(terminal, "MQL5"));
        // One detector instance serves the installer, the uninstaller and the view model, so all
        // three resolve the same folder.
        var nt8 = new Nt8Detector(documents, () => false);
        var backup = new BackupService(Path.Combine(stub.Temp, "backups"));
        var checksum = new ChecksumService();
        // When runInstaller is given, it is handed to WindowsUtilityInstaller, so a test can make
        // a utility install throw.
        return new ToolsViewModel(stub.Api,
            new PackageInstaller(db, nt8, new Mt5Detector(() => [terminal], () => null, () => false), checksum, new ManifestValidator(), backup),
            db, new InstallStateVerifier(db), new ProductUninstaller(db, nt8, backup),
            new WindowsUtilityInstaller(db, checksum, runInstaller), license, nt8, stub.Browser, mt5Library: mt5);
    }

    private static async Task<ToolsViewModel> LoadedLibrary(StubSession stub, LocalDb db, bool mt5, ILicenseRefresher? license = null)
    {
        var tools = Library(stub, db, mt5, license);
        // Products load in the background after construction. Waiting on IsBusy keeps the list
        // from being read before the load has finished.
        await StubSession.WaitUntil(() => !tools.IsBusy);
        return tools;
    }

    [Fact]
    public async Task Nt8_library_installs_the_package_into_bin_custom_and_uninstalls_it()
    {
        await using var stub = await StubSession.SignedInAsync();
        using var db = new LocalDb(Path.Combine(stub.Temp, "launcher.db"));
        var tools = await LoadedLibrary(stub, db, mt5: false);
        // With mt5 false, no product whose type starts with mt5- is listed.
        Assert.DoesNotContain(tools.Products, p => p.Type.StartsWith("mt5-"));
        var product = Assert.Single(tools.Products, p => p.Id == "seltavex-orderflow");
        InstallProgressViewModel? progress = null;
        // The event hands over the progress view model opened for the action. It is kept only to
        // check that one was raised.
        tools.InstallProgressRequested += p => progress = p;

        // The product is not installed yet, so the action installs it.
        await tools.RunProductActionCommand.ExecuteAsync(product);

        var indicator = Path.Combine(stub.Temp, "NinjaTrader 8", "bin", "Custom", "Indicators", "SeltavexOrderFlow.cs");
        Assert.True(File.Exists(indicator), tools.StatusMessage);
        Assert.False(File.Exists(Path.Combine(stub.Temp, "NinjaTrader 8", "templates", "SeltavexOrderFlow.xml")));
        Assert.NotNull(progress);
        Assert.Equal("1.2.0", db.GetInstall("seltavex-orderflow")!.Version);
        // The Installed filter leaves only products with an install record, here just Order Flow.
        tools.SetFilterCommand.Execute("Installed");
        product = Assert.Single(tools.Products);
        Assert.True(product.IsInstalled);

        // The same command on an installed product uninstalls it.
        await tools.RunProductActionCommand.ExecuteAsync(product);

        Assert.False(File.Exists(indicator));
        Assert.Null(db.GetInstall("seltavex-orderflow"));
        // Once uninstalled, the product drops out of the Installed filter, which is still active.
        Assert.Empty(tools.Products);
    }

    [Fact]
    public async Task Mt5_library_keeps_only_mt5_packages_and_installs_under_mql5()
    {
        await using var stub = await StubSession.SignedInAsync();
        using var db = new LocalDb(Path.Combine(stub.Temp, "launcher.db"));
        var tools = await LoadedLibrary(stub, db, mt5: true);
        // The MT5 library lists a single product, the levels indicator.
        var product = Assert.Single(tools.Products);
        Assert.Equal("seltavex-mt5-levels", product.Id);

        await tools.RunProductActionCommand.ExecuteAsync(product);

        Assert.True(File.Exists(Path.Combine(stub.Temp, "Terminal", "MQL5", "Indicators", "Seltavex", "SeltavexLevels.ex5")), tools.StatusMessage);
        // The install must also be confirmed through InstallStateVerifier, not just be present on
        // disk.
        Assert.NotNull(new InstallStateVerifier(db).GetVerifiedInstall("seltavex-mt5-levels"));
    }

    [Fact]
    public async Task Installer_that_throws_fails_the_install_and_completes_its_progress()
    {
        await using var stub = await StubSession.SignedInAsync();
        using var db = new LocalDb(Path.Combine(stub.Temp, "launcher.db"));
        // The delegate throws the Win32Exception raised for an invalid executable. Its message is
        // expected to surface in the status text.
        var tools = Library(stub, db, mt5: false, runInstaller: _ => throw new System.ComponentModel.Win32Exception("The installer is not a valid application."));
        await StubSession.WaitUntil(() => !tools.IsBusy);
        // The Utilities filter lists the heartbeat utility, which goes through
        // WindowsUtilityInstaller.
        tools.SetFilterCommand.Execute("Utilities");
        InstallProgressViewModel? progress = null;
        tools.InstallProgressRequested += p => progress = p;

        await tools.RunProductActionCommand.ExecuteAsync(tools.Products.Single(p => p.Id == "seltavex-heartbeat"));

        Assert.Equal("Installation failed: The installer is not a valid application.", tools.StatusMessage);
        // Even when the installer throws, the progress is marked done and unsuccessful.
        Assert.True(progress!.IsDone);
        Assert.False(progress.IsSuccess);
        Assert.Null(db.GetInstall("seltavex-heartbeat"));
    }

    [Fact]
    public async Task Beta_product_is_requested_and_shows_as_pending()
    {
        await using var stub = await StubSession.SignedInAsync();
        using var db = new LocalDb(Path.Combine(stub.Temp, "launcher.db"));
        var tools = await LoadedLibrary(stub, db, mt5: false);
        var beta = tools.Products.Single(p => p.Id == "seltavex-beta-scanner");
        // The action for a beta product is a request, not an install.
        Assert.True(beta.IsBetaRequestAction);

        await tools.RunProductActionCommand.ExecuteAsync(beta);

        Assert.Equal("Beta access requested for SELTAVEX Beta Scanner.", tools.StatusMessage);
        // The product is read from the current list after the action, where it now shows the
        // request as pending.
        Assert.True(tools.Products.Single(p => p.Id == "seltavex-beta-scanner").IsBetaRequestPending);
    }

    [Fact]
    public async Task User_guide_comes_from_the_api_and_a_product_without_one_says_so()
    {
        await using var stub = await StubSession.SignedInAsync();
        using var db = new LocalDb(Path.Combine(stub.Temp, "launcher.db"));
        var tools = await LoadedLibrary(stub, db, mt5: false);
        UserGuide? shown = null;
        tools.UserGuideRequested += g => shown = g;

        await tools.OpenUserGuideCommand.ExecuteAsync(tools.Products.Single(p => p.Id == "seltavex-orderflow"));
        Assert.Equal("Order Flow guide", shown!.Title);
        // The sections keep their order: the first has text and the second does not.
        Assert.Equal(new[] { true, false }, shown.Sections!.Select(s => s.HasText));

        shown = null;
        await tools.OpenUserGuideCommand.ExecuteAsync(tools.Products.Single(p => p.Id == "seltavex-beta-scanner"));
        // No guide means no event is raised. The view model reports it only in StatusMessage.
        Assert.Null(shown);
        Assert.Equal("No user guide is available for SELTAVEX Beta Scanner yet.", tools.StatusMessage);
    }

    [Fact]
    public async Task Licence_server_refusal_fails_the_refresh_writes_no_cache_and_is_reported()
    {
        await using var stub = await StubSession.SignedInAsync();
        var cache = Path.Combine(stub.Temp, "license.json");
        var refresher = new LicenseRefresher(stub.Api, new FixedFingerprint(), cache);
        // When the server refuses, the refresh reports Failed and writes no license.json.
        Assert.Equal(LicenseRefreshOutcome.Failed, await refresher.RefreshLicenseAsync());
        Assert.False(File.Exists(cache));

        using var db = new LocalDb(Path.Combine(stub.Temp, "launcher.db"));
        var tools = await LoadedLibrary(stub, db, mt5: false, refresher);
        // Products still load, and the status says the license part failed and an older cached
        // license may still be used.
        Assert.Equal("Products refreshed, but license refresh failed. NinjaTrader may still use the previous cached license.", tools.StatusMessage);
        Assert.NotEmpty(tools.Products);
    }
}

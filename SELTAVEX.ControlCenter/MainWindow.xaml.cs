/*
 * Hosts one screen at a time and answers the navigation and events the screens raise. The
 * platform gallery is the dashboard; the NinjaTrader and MetaTrader libraries, VPS, connections,
 * Discord access, settings and install log are view models shown through their data templates;
 * the ATAS X and TradingView pages are built here from the ATAS catalog and the TradingView calls.
 * On opening it removes products whose entitlement ended and installs or updates the bridge.
 */
using System.Windows;
using System.Windows.Controls;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Platforms;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.ViewModels;
using SELTAVEX.ControlCenter.Views;
using SELTAVEX.Shared;

namespace SELTAVEX.ControlCenter;

public partial class MainWindow : Window
{
    private readonly IApiClient _api;
    private readonly IAuthService _auth;
    /// <summary>
    /// A single local install database is shared by the package installer, the start-up
    /// reconciliation, the tool screens and the ATAS pages, so each of them reads the same install
    /// records and tracked files.
    /// </summary>
    private readonly LocalDb _db = new();
    /// <summary>
    /// The one checksum service is shared by the package installer, the Windows utility installer
    /// and the ATAS installer and uninstaller.
    /// </summary>
    private readonly ChecksumService _checksum = new();
    private readonly BrowserLauncher _browser = new();
    private readonly Nt8Detector _nt8 = new();
    private readonly BackupService _backup = new();
    /// <summary>
    /// Built in the constructor from the shared database, detectors, checksum and backup services,
    /// then reused by every tool screen and by the bridge auto-installer.
    /// </summary>
    private readonly PackageInstaller _packages;
    private readonly LicenseRefresher _license;
    private readonly RsaManifestSignatureVerifier _signatures;

    public MainWindow(IApiClient api, IAuthService auth)
    {
        InitializeComponent();
        _api = api;
        _auth = auth;
        // One refresher, bound to this machine's fingerprint, is handed to every tool screen that
        // is opened.
        _license = new LicenseRefresher(api, new MachineFingerprint());
        // The vendor's manifest public key ships beside the exe; without it every signature is refused.
        var key = Path.Combine(AppContext.BaseDirectory, "manifest-key.pem");
        // The null logger makes the verifier fall back to the global Serilog logger when it warns
        // about a signature it could not check.
        _signatures = new RsaManifestSignatureVerifier(File.Exists(key) ? File.ReadAllText(key) : null, null);
        _packages = new PackageInstaller(_db, _nt8, new Mt5Detector(), _checksum, new ManifestValidator(), _backup);
        // The dashboard is the default branch of Navigate, so the window opens on the platform
        // gallery.
        Navigate("dashboard");
        // The window shows without waiting for reconciliation; its failures are logged inside
        // ReconcileInstallsAsync and never reach the constructor.
        _ = ReconcileInstallsAsync();
    }

    /// <summary>Removes what lost its entitlement, then installs or updates the bridge; both log their own outcomes.</summary>
    private async Task ReconcileInstallsAsync()
    {
        try
        {
            await new AutoUninstaller(_api, _db, _nt8, _backup).RunAsync();
            // Runs only after the uninstaller finishes; if the uninstaller throws, the bridge step
            // is skipped for this start.
            await new BridgeAutoInstaller(_api, _packages, _db, _nt8).EnsureInstalledAsync();
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Start-up install reconciliation failed"); }
    }

    /// <summary>
    /// Raised only by the settings logout handler, after the session has been signed out.
    /// </summary>
    public event EventHandler? SignedOut;

    /// <summary>
    /// Each navigation button must carry its page name as a string Tag; any other sender or Tag
    /// type throws at the cast.
    /// </summary>
    private void Nav(object sender, RoutedEventArgs e) => Navigate((string)((Button)sender).Tag);

    private void Navigate(string page)
    {
        // One back handler is shared by every view model built below, and each of them returns to
        // the dashboard.
        EventHandler back = (_, _) => Navigate("dashboard");
        switch (page)
        {
            // Both libraries use the same view model; mt5Library is true only for "mt5".
            case "ninjatrader" or "mt5":
                // A fresh view model is built on each visit, so nothing on the screen carries over
                // from an earlier one.
                var tools = new ToolsViewModel(_api, _packages,
                    _db, new InstallStateVerifier(_db), new ProductUninstaller(_db, _nt8, _backup),
                    new WindowsUtilityInstaller(_db, _checksum), _license, _nt8, _browser, mt5Library: page == "mt5");
                tools.BackRequested += back;
                tools.ManageMachinesRequested += async (_, _) => await ShowMachinesAsync();
                tools.InstallProgressRequested += ShowProgress;
                tools.WarningRequested += (title, message) => SeltavexMessageWindow.Show(this, title, message, SeltavexMessageKind.Warning);
                // The guide becomes one text: the highlights, then each section's title and body
                // on separate lines, with null lists treated as empty. For example, highlights
                // ["A"] and one section (T, B) give "A", "T", "B" on three lines; the title falls
                // back to the product name, then "User guide".
                tools.UserGuideRequested += guide => SeltavexMessageWindow.Show(this, guide.Title ?? guide.ProductName ?? "User guide",
                    string.Join(Environment.NewLine, (guide.Highlights ?? []).Concat((guide.Sections ?? []).Select(s => s.Title + Environment.NewLine + s.Body))));
                Screen.Content = tools;
                break;
            // These pages build themselves; Page sets the screen before the first await, so the
            // old content is replaced at once.
            case "atas": _ = ShowAtasAsync(); break;
            case "tradingview": _ = ShowTradingViewAsync(); break;
            case "vps": var vps = new VpsViewModel(_browser); vps.BackRequested += back; Screen.Content = vps; break;
            case "connections":
                // The view model asks through this delegate, which answers true only when the
                // primary (Yes) choice of the dialog is picked.
                var connections = new ConnectionsViewModel(_api, _browser) { ConfirmationRequested = (title, message) => SeltavexMessageWindow.Show(this, title, message, SeltavexMessageKind.Warning, SeltavexMessageButtons.YesNo) == SeltavexMessageChoice.Primary };
                connections.BackRequested += back;
                // The Discord refresh starts before the screen is shown and is not awaited.
                _ = connections.RefreshDiscordCommand.ExecuteAsync(null);
                Screen.Content = connections;
                break;
            case "discord": var discord = new DiscordAccessViewModel(_api, _browser); discord.BackRequested += back; Screen.Content = discord; break;
            case "log": var log = new InstallLogViewModel(new LogReader()); log.BackRequested += back; Screen.Content = log; break;
            case "settings":
                var settings = new SettingsViewModel(_auth);
                settings.BackRequested += back;
                settings.AboutRequested += (_, _) => SeltavexMessageWindow.Show(this, "About", "SELTAVEX Control Center " + ControlCenterBuildIdentity.DisplayVersion);
                settings.WarningRequested += (title, message) => SeltavexMessageWindow.Show(this, title, message, SeltavexMessageKind.Warning);
                // Sign-out comes before the event because App shuts down when this window closes
                // while a session is still current.
                settings.LogoutRequested += (_, _) => { _auth.SignOut(); SignedOut?.Invoke(this, EventArgs.Empty); };
                Screen.Content = settings;
                break;
            // Covers "dashboard" and any unknown name; the gallery gets Navigate so its tiles can
            // open the other pages.
            default: Screen.Content = new PlatformLibrary(_api, Navigate); break;
        }
    }

    private void ShowProgress(InstallProgressViewModel progress)
    {
        // The dialog is owned by the main window, modeless, fixed in width and as tall as its
        // content.
        var dialog = new Window { Owner = this, Title = progress.DialogTitle, Width = 460, SizeToContent = SizeToContent.Height, Content = progress };
        // The progress view model closes its own dialog through this event.
        progress.CloseRequested += dialog.Close;
        dialog.Show();
    }

    private async Task ShowMachinesAsync()
    {
        try
        {
            var machines = await _api.GetMachinesAsync();
            // One line per machine, in the form "name · status"; any failure is shown as an error
            // message instead of escaping the event handler.
            SeltavexMessageWindow.Show(this, "Machines", string.Join(Environment.NewLine, machines.Machines.Select(m => $"{m.DisplayName} · {m.Status}")));
        }
        catch (Exception ex) { SeltavexMessageWindow.Show(this, "Machines", ex.Message, SeltavexMessageKind.Error); }
    }

    private StackPanel Page(string title)
    {
        // Page swaps the screen at once and returns the panel for its caller to fill, below a
        // dashboard button and the title.
        var panel = new StackPanel { Margin = new Thickness(24) };
        var back = new Button { Content = "Dashboard", Style = (Style)FindResource("SeltavexButtonSecondary"), HorizontalAlignment = HorizontalAlignment.Left };
        back.Click += (_, _) => Navigate("dashboard");
        panel.Children.Add(back);
        panel.Children.Add(Text(title, "SeltavexTextCardTitle"));
        Screen.Content = new ScrollViewer { Content = panel };
        return panel;
    }

    /// <summary>
    /// A null value shows as empty text; FindResource throws if the style key is missing.
    /// </summary>
    private TextBlock Text(string? value, string style) => new() { Text = value ?? "", Style = (Style)FindResource(style), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    private Button Action(string label, bool enabled, Func<Task> run)
    {
        var button = new Button { Content = label, IsEnabled = enabled, Style = (Style)FindResource("SeltavexButtonSecondary"), HorizontalAlignment = HorizontalAlignment.Left };
        // The button disables itself before the action runs, so repeated clicks cannot start
        // overlapping runs; the ATAS actions rebuild the page when they finish.
        button.Click += async (_, _) => { button.IsEnabled = false; await run(); };
        return button;
    }

    /// <summary>One card per product of the ATAS catalog, installed and removed through the ATAS installer.</summary>
    private async Task ShowAtasAsync()
    {
        var panel = Page("ATAS X");
        var detector = new AtasDetector();
        var detection = detector.Detect();
        // A detection error is shown, but the cards are still listed and take their compatibility
        // from the same detection.
        if (detection.Error is not null) panel.Children.Add(Text(detection.Error, "SeltavexTextMeta"));
        IReadOnlyList<SELTAVEX.Shared.Dtos.ProductDto> products = [];
        // If the membership call fails, products stays empty, so every card gets access not
        // allowed and no licence status.
        try { products = (await _api.GetProductsAsync()).Products; }
        catch (Exception ex) { panel.Children.Add(Text("Membership information unavailable: " + ex.Message, "SeltavexTextMeta")); }
        // Releases come only from a catalog whose signature the manifest key proves.
        IReadOnlyList<AtasBetaRelease> releases = [];
        try
        {
            var (catalog, text) = await _api.GetAtasCatalogAsync();
            // The raw catalog text is verified, not the parsed object; a refused or failed catalog
            // leaves releases empty.
            if (_signatures.Verify(text, catalog.Signature)) releases = catalog.Products;
            else panel.Children.Add(Text("The ATAS catalog signature was refused, so no release can be installed.", "SeltavexTextMeta"));
        }
        catch (Exception ex) { panel.Children.Add(Text("ATAS catalog unavailable: " + ex.Message, "SeltavexTextMeta")); }
        // Cards come from the local artifact list, so every known product is shown even when the
        // catalog is unavailable; it then has no release.
        foreach (var artifact in AtasProductArtifacts.All)
        {
            var installed = _db.GetInstall(artifact.InstallationKey);
            var product = products.FirstOrDefault(p => p.Id == artifact.ProductId);
            // All is true on an empty list, so a product with no tracked files counts as intact.
            // The launcher version passed on is this application's assembly version.
            var card = new AtasProductCard(artifact, releases.FirstOrDefault(r => r.ProductId == artifact.ProductId), installed?.Version, _db.GetInstalledFiles(artifact.InstallationKey).All(File.Exists),
                product?.AccessAllowed == true, detection.IsCompatible, typeof(App).Assembly.GetName().Version, licenseStatus: product?.LicenseStatus);
            var content = new StackPanel();
            content.Children.Add(Text(card.TypeLabel, "SeltavexTextLabel"));
            content.Children.Add(Text(card.Name, "SeltavexTextCardTitle"));
            content.Children.Add(Text(card.Description, "SeltavexTextBody"));
            content.Children.Add(Text($"{card.InstalledDisplay} · Latest {card.LatestVersion} · {card.LicenseStatus}", "SeltavexTextMeta"));
            if (card.HasDetail) content.Children.Add(Text(card.Detail, "SeltavexTextMeta"));
            content.Children.Add(Action(card.ActionLabel, card.CanAct, async () =>
            {
                // Marked as updating when a version is recorded, otherwise as installing.
                card.Operation = card.IsInstalled ? ProductOperation.Updating : ProductOperation.Installing;
                // A unique temp zip is used for each attempt, and the finally block deletes it
                // whether the install succeeds or throws.
                var zip = Path.Combine(Path.GetTempPath(), $"seltavex-{artifact.ProductId}-{Guid.NewGuid():N}.zip");
                try
                {
                    await _api.DownloadPackageAsync(artifact.ProductId, zip);
                    // card.Release is this product's entry from the verified catalog, or null when
                    // none was found.
                    var result = await new AtasPackageInstaller(detector, _checksum, _signatures, _db, productId: artifact.ProductId, expectedRelease: card.Release).InstallAsync(zip, artifact.ProductId);
                    SeltavexMessageWindow.Show(this, card.Name, result.Message, result.Success ? SeltavexMessageKind.Info : SeltavexMessageKind.Error);
                }
                catch (Exception ex) { SeltavexMessageWindow.Show(this, card.Name, ex.Message, SeltavexMessageKind.Error); }
                finally { if (File.Exists(zip)) File.Delete(zip); }
                // The whole ATAS page is rebuilt afterwards so every card shows the new state,
                // after success or failure.
                Navigate("atas");
            }));
            content.Children.Add(Action("REMOVE", card.CanRemove, async () =>
            {
                card.Operation = ProductOperation.Uninstalling;
                // The uninstaller gets the same verifier, so removal also depends on the manifest
                // key.
                var result = await new AtasProductUninstaller(detector, _checksum, _db, productId: artifact.ProductId, signatures: _signatures).UninstallAsync();
                SeltavexMessageWindow.Show(this, card.Name, result.Message, result.Success ? SeltavexMessageKind.Info : SeltavexMessageKind.Error);
                Navigate("atas");
            }));
            panel.Children.Add(new Border { Style = (Style)FindResource("SeltavexModernCard"), Child = content, Margin = new Thickness(0, 0, 0, 14) });
        }
    }

    /// <summary>The linked TradingView username with save, remove and resync.</summary>
    private async Task ShowTradingViewAsync()
    {
        var panel = Page("TradingView");
        var status = Text("Loading…", "SeltavexTextBody");
        var username = new TextBox { Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(status);
        panel.Children.Add(Text("TradingView username", "SeltavexTextLabel"));
        panel.Children.Add(username);
        // The load and all three buttons share this helper: each call returns the current
        // TradingView state, the page redraws the username and status from it, and any exception
        // goes into the status text.
        async Task Run(Func<Task<SELTAVEX.Shared.Dtos.TradingViewMeResponse>> call)
        {
            try
            {
                var me = await call();
                username.Text = me.LinkedUsername ?? "";
                // For example, status "S", message "M" and grants g1 and g2 give "S: M", then g1
                // and g2 on their own lines.
                status.Text = $"{me.SyncStatus}: {me.Message}" + string.Concat(me.Grants.Select(g => Environment.NewLine + g));
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }
        // The username is trimmed before it is saved.
        panel.Children.Add(Action("Save username", true, () => Run(() => _api.SaveTradingViewUsernameAsync(username.Text.Trim()))));
        panel.Children.Add(Action("Remove username", true, () => Run(() => _api.RemoveTradingViewUsernameAsync())));
        panel.Children.Add(Action("Resync access", true, () => Run(() => _api.ResyncTradingViewAsync())));
        // The first load runs only after the controls are added, so the username box can be filled
        // with the linked name.
        await Run(() => _api.GetTradingViewAsync());
    }
}

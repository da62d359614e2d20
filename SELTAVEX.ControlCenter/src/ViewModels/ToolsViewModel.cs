/*
 * Loads the product list from the API, keeps only packages for this view's platform, and merges
 * each one with its locally verified install and any free entitlement into a master list. A filter
 * rebuilds the bound collection from that list. A card action is sent to exactly one path: beta
 * request, subscribe or VPS link, the machines view, install or update, or uninstall. After an
 * install, update or uninstall the whole list is reloaded. All paths share IsBusy and
 * StatusMessage, and the constructor starts the first load without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.ViewModels;

public partial class ToolsViewModel : ObservableObject
{
    private readonly IApiClient _api;
    private readonly IPackageInstaller _installer;
    private readonly IInstallStateVerifier _installState;
    private readonly IProductUninstaller _uninstaller;
    private readonly IWindowsUtilityInstaller _windowsUtilityInstaller;
    /// <summary>
    /// Optional, unlike the other services: when it is null, LoadAsync skips the license refresh
    /// and never reports a license failure.
    /// </summary>
    private readonly ILicenseRefresher? _licenseRefresher;
    private readonly INt8Detector _nt8;
    private readonly IBrowserLauncher _browser;

    /// <summary>
    /// True when this is the MT5 Library view, false for the NT8 Library.
    /// Drives the view badge, the status text, and which Library filters appear.
    /// </summary>
    public bool IsMt5Library { get; }
    public bool IsNinjaLibrary => !IsMt5Library;

    /// <summary>Platform display name for badges and status text.</summary>
    public string PlatformName => IsMt5Library ? "MetaTrader 5" : "NinjaTrader 8";

    /// <summary>Platform logo pack URI for the view badge (assets in PlatformCatalog).</summary>
    public Uri PlatformLogo => new(
        "pack://application:,,,/PlatformCatalog/" + (IsMt5Library ? "mt" : "nt") + ".png");

    /// <summary>
    /// Detected data folder for the footer "Detected" label: the NinjaTrader 8
    /// <c>bin\Custom</c> folder, or the MetaTrader 5 <c>MQL5</c> folder.
    /// Empty string when the platform is not installed so the label hides.
    /// </summary>
    public string DetectedFolder
    {
        get
        {
            // Detection runs again on every read, because nothing here caches it or raises a
            // change notification for this property.
            if (IsMt5Library)
            {
                var detection = new Mt5Detector().Detect();
                return detection is { PathExists: true } ? detection.DataPath! : "";
            }
            var nt8 = _nt8.Detect();
            // NT8 falls back to an empty string when the folder exists but no path came back, so
            // the label hides instead of binding null.
            return nt8 is { PathExists: true } ? nt8.Path ?? "" : "";
        }
    }

    /// <summary>True when no operation is in progress; used to enable filter buttons.</summary>
    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Master list of every loaded product for this platform; Products is only the filtered
    /// projection that ApplyFilter rebuilds from it.
    /// </summary>
    private readonly List<Product> _all = new();
    /// <summary>
    /// Set only by LoadAsync. A call that arrives while a load is running returns at once without
    /// waiting, so awaiting it does not promise fresh data.
    /// </summary>
    private bool _refreshInFlight;
    public ObservableCollection<Product> Products { get; } = new();

    private const string DefaultFilter = "Indicators";
    /// <summary>
    /// Uses a case-insensitive match, while the switch in ApplyFilter compares names exactly.
    /// </summary>
    private static readonly HashSet<string> KnownFilters = new(StringComparer.OrdinalIgnoreCase)
    {
        "Indicators", "Automation", "Utilities", "Installed", "Updates",
    };

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _selectedFilter = DefaultFilter;

    public event EventHandler? BackRequested;
    public event EventHandler? ManageMachinesRequested;
    public event Action<InstallProgressViewModel>? InstallProgressRequested;
    public event Action<string, string>? WarningRequested;
    public event Action<UserGuide>? UserGuideRequested;

    public ToolsViewModel(
        IApiClient api,
        IPackageInstaller installer,
        ILocalDb db,
        IInstallStateVerifier? installState = null,
        IProductUninstaller? uninstaller = null,
        IWindowsUtilityInstaller? windowsUtilityInstaller = null,
        ILicenseRefresher? licenseRefresher = null,
        INt8Detector? nt8 = null,
        IBrowserLauncher? browser = null,
        bool mt5Library = false)
    {
        // Set before the fire-and-forget load below, since LoadAsync reads it to pick which
        // products to keep.
        IsMt5Library = mt5Library;
        _api = api;
        _installer = installer;
        // When no service is passed in, a concrete one is built over the same local database.
        _installState = installState ?? new InstallStateVerifier(db, null);
        _uninstaller = uninstaller ?? new ProductUninstaller(db, new Nt8Detector(), new BackupService(null, null), null, null);
        _windowsUtilityInstaller = windowsUtilityInstaller ?? new WindowsUtilityInstaller(db, null, null, null);
        _licenseRefresher = licenseRefresher;
        _nt8 = nt8 ?? new Nt8Detector();
        _browser = browser ?? new BrowserLauncher();
        // Not awaited: LoadAsync catches its own failures into StatusMessage, so the constructor
        // returns while loading goes on.
        _ = LoadAsync();
    }

    /// <summary>
    /// IsNotBusy is derived, so bindings to it only update when this hook raises its change by
    /// hand.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsNotBusy));

    [RelayCommand] private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);
    [RelayCommand] private async Task RefreshAsync() => await LoadAsync();
    [RelayCommand] private void SetFilter(string? filter)
    {
        // Unknown or null input falls back to the default, so SetFilter("Foo") shows Indicators.
        SelectedFilter = NormalizeFilter(filter);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The Indicators filter and the fallback share the last arm, and category names are
        // compared with exact ordinal equality.
        Func<Product, bool> match = SelectedFilter switch
        {
            "Automation" => p => p.Category == "Automation",
            "Utilities" => p => p.Category == "Utilities",
            "Installed" => p => p.IsInstalled,
            "Updates" => p => p.HasUpdate && p.HasAccess, // no point flagging updates you can't use
            _ => p => p.Category == DefaultFilter,
        };
        // The collection is cleared and refilled in place, so bound views keep the same instance.
        Products.Clear();
        foreach (var product in _all.Where(match))
        {
            Products.Add(product);
        }
    }

    private static string NormalizeFilter(string? filter) =>
        filter != null && KnownFilters.Contains(filter) ? filter : DefaultFilter;

    async Task LoadAsync()
    {
        if (_refreshInFlight) return;
        _refreshInFlight = true;
        IsBusy = true;
        StatusMessage = "Loading...";
        try
        {
            // Refresh the license cache first so the NT8 indicator sees a fresh entitlement
            // set; the in-flight guard keeps repeated refreshes from piling up.
            var licenseRefreshOutcome = await RefreshLicenseCacheAsync();

            // If this throws, _all is never cleared, so the previous list stays on screen beside
            // the error message.
            var response = await _api.GetProductsAsync();

            // Product ids with a "free" entitlement source, matched exactly; used only to set the
            // free flag on each product.
            var free = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var me = await _api.GetMeAsync();
                foreach (var e in me.Entitlements.Where(e => e.Source == "free"))
                {
                    free.Add(e.ProductId);
                }
            }
            catch
            {
                // free lookup is best-effort; a failure just means everything is paid/unknown
            }

            _all.Clear();
            // Keeps products whose package type matches this library, so the MT5 view holds only
            // MT5 packages and the NT8 view holds the rest.
            foreach (var p in response.Products.Where(p => ManifestValidator.IsMt5Package(p.Type) == IsMt5Library))
            {
                // A null result means no verified install, which leaves InstalledVersion null.
                var installed = _installState.GetVerifiedInstall(p.Id);
                var cta = p.VpsCta is { } dtoCta ? VpsCtaCopy.Normalize(dtoCta) : null;
                _all.Add(new Product(
                    p.Id,
                    p.Name,
                    p.Description ?? string.Empty,
                    p.Type,
                    p.Channel,
                    free.Contains(p.Id),
                    installedVersion: installed?.Version,
                    latestVersion: p.LatestVersion ?? "-",
                    licenseStatus: p.LicenseStatus,
                    accessAllowed: p.AccessAllowed,
                    subscribeUrl: p.SubscribeUrl,
                    noAccessButtonText: p.NoAccessButtonText,
                    noAccessMessage: p.NoAccessMessage,
                    isInviteOnly: p.IsInviteOnly,
                    comingSoon: p.ComingSoon,
                    // An MT5 product with a pinned version and an install/update action
                    // counts as having a package so its Install button activates.
                    hasPackage: p.HasPackage || (IsMt5Library && p.LatestVersion is not null
                        && p.Action is "install" or "update"),
                    serverAction: p.Action,
                    blockedReason: p.BlockedReason,
                    blockedMessage: p.BlockedMessage,
                    vpsCtaText: cta?.Text,
                    vpsCtaButtonText: cta?.ButtonText,
                    vpsCtaUrl: cta?.Url,
                    hasUserGuide: p.HasUserGuide));
            }
            ApplyFilter();
            // A null outcome, meaning no refresher is configured, also clears the status, just as
            // a successful refresh does.
            StatusMessage = licenseRefreshOutcome == LicenseRefreshOutcome.Failed
                ? "Products refreshed, but license refresh failed. NinjaTrader may still use the previous cached license."
                : null;
        }
        catch (ApiException ex)
        {
            StatusMessage = $"Could not load products: {ex.Message}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not reach the backend: {ex.Message}";
        }
        finally
        {
            // Both flags are reset on every outcome, so a failed load does not block later
            // refreshes.
            IsBusy = false;
            _refreshInFlight = false;
        }
    }

    /// <summary>
    /// Public entry point with the same in-flight guard, so it is skipped if a load is already
    /// running.
    /// </summary>
    public Task RefreshDashboardStateAsync() => LoadAsync();

    private async Task<LicenseRefreshOutcome?> RefreshLicenseCacheAsync()
    {
        if (_licenseRefresher is null) return null;
        try { return await _licenseRefresher.RefreshLicenseAsync(); }
        catch (OperationCanceledException) { throw; }  // do not swallow real cancellation
        catch { return LicenseRefreshOutcome.Failed; }
    }

    [RelayCommand]
    private async Task RunProductActionAsync(Product? product)
    {
        if (product is null) return;

        // Card-level guard for non-installable states. Secondary gates (platform-not-
        // closed, etc.) run below.
        if (!product.CanAct)
        {
            // Uses the server's own message when there is one. Otherwise the text depends on
            // install state, e.g. an installed product gets "already busy".
            StatusMessage = product.NoAccessMessage
                ?? (product.IsInstalled ? $"{product.Name} is already busy."
                                        : $"You don't have access to {product.Name}.");
            return;
        }

        // Beta access request routes to the dedicated action rather than the install
        // path so we don't fake an "install" the user can't actually complete.
        if (product.IsBetaRequestAction)
        {
            try
            {
                await _api.RequestBetaAccessAsync(product.Id);
                // Skipped if a load is already running. The status is set afterwards so the load's
                // own status reset does not erase it.
                await LoadAsync(); // refresh product card so it flips to "Request pending"
                StatusMessage = $"Beta access requested for {product.Name}.";
            }
            catch (ApiException ex)
            {
                StatusMessage = $"Could not request beta access: {ex.Message}";
            }
            return;
        }

        // Each branch returns, so the order of these checks decides the path when a product has
        // more than one flag set.
        if (product.CanOpenNoAccessUrl)
        {
            try
            {
                _browser.Open(product.SubscribeUrl);
                StatusMessage = null;
            }
            catch (Exception ex)
            {
                StatusMessage = $"Could not open {product.SubscribeUrl}: {ex.Message}";
            }
            return;
        }

        if (product.IsVpsRequestAction || product.IsManageMachinesAction)
        {
            // Hand off to the Machines view (which owns the request form + devices list).
            ManageMachinesRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (product.CanOpenVpsCta)
        {
            try
            {
                _browser.Open(product.VpsCtaUrl);
                StatusMessage = null;
            }
            catch (Exception ex)
            {
                StatusMessage = $"Could not open {product.VpsCtaUrl}: {ex.Message}";
            }
            return;
        }

        // Only the install, update and uninstall paths below reach this platform check; links,
        // beta requests and the machines view skip it.
        if (!EnsurePlatformClosed(product))
            return;

        // An installed product without a usable update is uninstalled; everything else
        // is installed or updated.
        if (product.IsInstalled)
        {
            // Example: installed with HasUpdate true but HasAccess false is uninstalled, not
            // updated.
            if (!product.HasUpdate || !product.HasAccess)
            {
                await UninstallAsync(product);
                return;
            }
        }

        // Reaching this point while installed means an update with access is available, so
        // isUpdate is true exactly then.
        await InstallOrUpdateAsync(product, isUpdate: product.IsInstalled && product.HasUpdate);
    }

    [RelayCommand]
    private async Task OpenUserGuideAsync(Product? product)
    {
        if (product is null) return;

        // Built-in guide looked up first; it is used when the API returns null or fails for any
        // reason other than cancellation.
        var fallback = UserGuideCatalog.Find(product.Id);
        UserGuide? guide = null;
        try
        {
            var dto = await _api.GetUserGuideAsync(product.Id);
            if (dto is not null)
            {
                guide = UserGuide.FromDto(dto);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates, unlike other errors, which fall through to the
            // built-in guide.
            throw;
        }
        catch
        {
            guide = null;
        }

        guide ??= fallback;

        if (guide is null)
        {
            StatusMessage = $"No user guide is available for {product.Name} yet.";
            return;
        }

        StatusMessage = null;
        UserGuideRequested?.Invoke(guide);
    }

    private async Task InstallOrUpdateAsync(Product product, bool isUpdate)
    {
        // The progress view model is raised before any work starts, so the dialog shows during the
        // download.
        var progressVm = new InstallProgressViewModel(
            productName: product.Name,
            platformName: PlatformName,
            dialogTitle: "Installing");
        InstallProgressRequested?.Invoke(progressVm);
        // Shown as Verifying during the download, and switched to Installing or Updating once the
        // package is on disk.
        product.Operation = ProductOperation.Verifying;
        IsBusy = true;
        StatusMessage = $"{(isUpdate ? "Updating" : "Installing")} {product.Name}...";

        // Per-product temp package path, unique per call so concurrent installs don't
        // collide. A Windows utility downloads as an .exe, everything else as a .zip.
        var packageExt = string.Equals(product.Type, "windows-utility", StringComparison.OrdinalIgnoreCase)
            ? ".exe"
            : ".zip";
        // A fresh GUID per call keeps the temp names of parallel or repeated installs apart.
        var tempPackage = Path.Combine(Path.GetTempPath(), $"seltavex-download-{Guid.NewGuid()}{packageExt}");

        try
        {
            progressVm.SetPhase($"Downloading {product.Name}...");

            try
            {
                await _api.DownloadPackageAsync(product.Id, tempPackage, packageType: product.Type);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Download failed: {ex.Message}";
                progressVm.Complete(success: false, status: $"Download failed: {ex.Message}", restartRequired: false);
                // Returning here still runs the finally block below, but skips the reload at the
                // end of the method.
                return;
            }

            product.Operation = isUpdate ? ProductOperation.Updating : ProductOperation.Installing;
            progressVm.SetPhase(isUpdate ? $"Updating {product.Name}..." : $"Installing {product.Name}...");

            InstallResult result;
            try
            {
                // The Windows utility installer gets first claim on the product; every other product
                // goes to the package installer with platform-only artifacts turned off.
                if (_windowsUtilityInstaller.CanHandle(product))
                {
                    result = await _windowsUtilityInstaller.InstallAsync(tempPackage, product);
                }
                else
                {
                    result = await _installer.InstallAsync(tempPackage, product.Id, applyPlatformOnlyArtifacts: false);
                }
            }
            catch (Exception ex)
            {
                // An installer that throws fails like a download does: the dialog completes and
                // the reload below is skipped.
                StatusMessage = $"Installation failed: {ex.Message}";
                progressVm.Complete(success: false, status: StatusMessage, restartRequired: false);
                return;
            }
            try
            {
                // Falls back to the product's id and latest version when the installer result
                // leaves them null.
                await _api.ReportInstallationAsync(new SELTAVEX.Shared.Dtos.InstallationReportRequest(
                    result.ProductId ?? product.Id,
                    result.Version ?? product.LatestVersion,
                    result.Success ? "success" : "failed",
                    null,
                    null,
                    result.Message));
            }
            catch
            {
                // Telemetry only: never let a report failure override the install verdict.
            }
            StatusMessage = result.Message;
            progressVm.Complete(
                success: result.Success,
                status: result.Message,
                restartRequired: result.RestartRequired);
        }
        finally
        {
            // Delete errors are ignored so cleanup can never hide the install result; a file that
            // was never downloaded does not throw either.
            try { File.Delete(tempPackage); } catch { }
            // Reset in finally, so the card leaves its busy state even if an installer throws.
            product.Operation = ProductOperation.None;
            IsBusy = false;
        }

        // Reached after any installer result, success or failure, so the card shows the newly
        // verified install state. Not reached after a download failure or an installer that throws.
        await LoadAsync();
    }

    private async Task UninstallAsync(Product product)
    {
        product.Operation = ProductOperation.Uninstalling;
        IsBusy = true;
        StatusMessage = $"Uninstalling {product.Name}...";
        try
        {
            // If this throws, the finally block resets the state and the exception propagates
            // without the reload below.
            var result = await _uninstaller.UninstallAsync(product.Id, product.Name);
            StatusMessage = result.Message;
        }
        finally
        {
            product.Operation = ProductOperation.None;
            IsBusy = false;
        }
        // Reloads so the card reflects the removal; this is skipped if another load is still
        // running.
        await LoadAsync();
    }

    /// <summary>
    /// Per-product gate: MT5 products gate on MetaTrader 5 being closed, NT8 products on
    /// NinjaTrader being closed. Shows a warning and returns false only when that
    /// platform is running.
    /// </summary>
    private bool EnsurePlatformClosed(Product product)
    {
        // Every MT5 product is gated here, whatever its own flags say, and a fresh detector checks
        // the running state on each call.
        if (IsMt5Library)
        {
            if (!new Mt5Detector().Detect().IsRunning) return true;
            StatusMessage = "Close MetaTrader 5 before changing its installed tools.";
            WarningRequested?.Invoke("MetaTrader 5 is running", StatusMessage);
            return false;
        }

        // NT8 products are gated only when they declare that NinjaTrader must be closed.
        if (!product.RequiresNt8Closed) return true;
        if (!_nt8.Detect().IsRunning) return true;

        StatusMessage = "Please close NinjaTrader 8 before installing, updating, or uninstalling this product.";
        WarningRequested?.Invoke(
            "NinjaTrader 8 is running",
            "Please close NinjaTrader 8 before installing, updating, or uninstalling this product.");
        return false;
    }
}

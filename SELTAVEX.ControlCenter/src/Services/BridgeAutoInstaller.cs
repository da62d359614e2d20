/*
 * Decides whether the bridge product needs a first install or an update and, when NT8 is not
 * running, downloads and installs it without asking. EnsureInstalledAsync reads the product list,
 * requires an exact "Active" license status and a non-empty latest version, then compares that
 * version with the verified on-disk version. Only after those checks does it download the package
 * to a uniquely named temp zip and hand it to the package installer with consent pre-granted. The
 * temp file is deleted on every exit from the download stage.
 */
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.Shared.Dtos;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>
/// Installs the bridge product autonomously when it is entitled and either not yet
/// installed or the server's latest version is strictly newer than the verified
/// on-disk install recorded by <see cref="InstallStateVerifier"/>.
///
/// Unlike <see cref="WindowsUtilityInstaller"/> there is no consent dialog; the
/// install is deferred while NT8 is running.
/// </summary>
public sealed class BridgeAutoInstaller : IBridgeAutoInstaller
{
    /// <summary>Product id of the bridge.</summary>
    public const string BridgeProductId = "seltavex-bridge";

    private readonly IApiClient _api;
    private readonly IPackageInstaller _installer;
    private readonly IInstallStateVerifier _installState;
    private readonly INt8Detector _nt8;
    private readonly Serilog.ILogger _log;

    /// <summary>
    /// Creates a bridge auto-installer. Pass <paramref name="installState"/> to reuse
    /// an existing verifier instance; when null a private default-configured verifier
    /// is built from <paramref name="db"/>.
    /// </summary>
    public BridgeAutoInstaller(
        IApiClient api,
        IPackageInstaller installer,
        ILocalDb db,
        INt8Detector nt8,
        IInstallStateVerifier? installState = null,
        Serilog.ILogger? log = null)
    {
        _api = api;
        _installer = installer;
        // When no verifier is injected, one is constructed over the same ledger.
        _installState = installState ?? new InstallStateVerifier(db, null);
        _nt8 = nt8;
        _log = log ?? Serilog.Log.ForContext<BridgeAutoInstaller>();
    }

    /// <inheritdoc />
    public async Task<BridgeAutoInstallOutcome> EnsureInstalledAsync(CancellationToken ct = default)
    {
        // Exceptions from this call are not caught here and reach the caller, unlike those from
        // the download and install steps.
        var products = await _api.GetProductsAsync(ct);
        var bridge = products.Products.FirstOrDefault(p => p.Id == BridgeProductId);
        // The status comparison is ordinal and case-sensitive, so "active" counts as not entitled.
        if (bridge is null || bridge.LicenseStatus != "Active") return BridgeAutoInstallOutcome.NotEntitled;
        if (string.IsNullOrEmpty(bridge.LatestVersion)) return BridgeAutoInstallOutcome.NothingToDo;

        // Null when there is no verified install -- distinguishes first install from update below.
        var installed = _installState.GetVerifiedInstall(BridgeProductId)?.Version;
        var firstInstall = string.IsNullOrEmpty(installed);
        // Example: installed 1.9.0 and latest 1.10.0 both parse as Version, 1.10.0 compares newer
        // and an update runs; equal versions return NothingToDo.
        var update = !firstInstall && IsNewer(bridge.LatestVersion, installed!);
        if (!firstInstall && !update) return BridgeAutoInstallOutcome.NothingToDo;

        // An autonomous file install must wait for NT8 to exit.
        if (_nt8.Detect().IsRunning)
        {
            _log.Information("Bridge {Kind} pending but NT8 is running -- deferring",
                firstInstall ? "install" : "update");
            return BridgeAutoInstallOutcome.DeferredNt8Running;
        }

        // A GUID in the name keeps separate downloads from colliding on the same temp file.
        var tempZip = Path.Combine(Path.GetTempPath(), $"seltavex-bridge-{Guid.NewGuid()}.zip");
        try
        {
            await _api.DownloadPackageAsync(BridgeProductId, tempZip, ct);
            // The install is flagged as consented, since this path shows no dialog.
            var result = await _installer.InstallAsync(tempZip, BridgeProductId, consentAlreadyGranted: true);
            if (result.Success)
            {
                _log.Information("Bridge auto-{Kind} OK: v{Version}", firstInstall ? "install" : "update", result.Version);
                return BridgeAutoInstallOutcome.Installed;
            }
            _log.Warning("Bridge auto-install failed: {Message}", result.Message);
            return BridgeAutoInstallOutcome.Failed;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Bridge auto-install threw");
            return BridgeAutoInstallOutcome.Failed;
        }
        finally
        {
            // Deletion errors are ignored so cleanup never replaces the outcome already chosen.
            try { File.Delete(tempZip); } catch { /* ok */ }
        }
    }

    /// <summary>
    /// Version.TryParse of the numbers before any "-" or "+" suffix first, with an ordinal string
    /// fallback for anything that won't parse or whose numbers are equal.
    /// </summary>
    private static bool IsNewer(string latest, string installed)
    {
        // Both number parts must parse and differ for a numeric comparison, so "1.10-beta" is newer
        // than "1.9"; otherwise ordinal comparison applies, e.g. "1.2.0-beta.2" after "1.2.0-beta.1".
        if (Version.TryParse(latest.Split('-', '+')[0], out var l) && Version.TryParse(installed.Split('-', '+')[0], out var i) && l != i)
            return l.CompareTo(i) > 0;
        return string.CompareOrdinal(latest, installed) > 0;
    }
}

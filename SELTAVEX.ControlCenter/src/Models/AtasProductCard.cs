/*
 * Builds the view state of one product card from an artifact, an optional release, the installed
 * version, and access and compatibility flags. The licence status and detail text are fixed in the
 * constructor. Only Operation changes after construction, and its change handler re-raises
 * notifications for the four properties that depend on it so bound labels and buttons refresh.
 * HasUpdate, CanAct, CanRemove and ActionLabel combine these values to choose the single action
 * the card offers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.Models;

public sealed partial class AtasProductCard : ObservableObject
{
    public AtasProductCard(
        Shared.AtasProductArtifact artifact,
        AtasBetaRelease? release,
        string? installedVersion,
        bool integrityVerified,
        bool hasAccess,
        bool platformCompatible,
        Version? launcherVersion,
        string? detail = null,
        string? licenseStatus = null)
    {
        Artifact = Shared.AtasProductArtifacts.Validate(artifact);
        Release = release;
        InstalledVersion = installedVersion;
        IntegrityVerified = integrityVerified;
        HasAccess = hasAccess;
        PlatformCompatible = platformCompatible;
        // A missing release counts as compatible. Otherwise the minimum version must parse and the
        // launcher version must be at least that: a minimum of 1.4 with launcher 1.3.9 gives
        // false, and an unparsable minimum or a null launcher version also gives false.
        LauncherCompatible = release is null ||
            (Version.TryParse(release.MinLauncherVersion, out var min) && launcherVersion is not null && launcherVersion >= min);
        // Access takes precedence over the passed status. Without access, only a case-insensitive
        // "Expired" is kept, normalised to that casing; any other value, including null, becomes
        // "No Access".
        LicenseStatus = hasAccess ? "Active" :
            string.Equals(licenseStatus, "Expired", StringComparison.OrdinalIgnoreCase) ? "Expired" : "No Access";
        // An incompatible launcher replaces any supplied detail with the minimum-version message;
        // release cannot be null there, because a null release makes LauncherCompatible true.
        // Otherwise a supplied detail is used as is, else text based on release and access, which
        // is empty when both are present.
        Detail = LauncherCompatible
            ? detail ?? (release is null
                ? "This beta is no longer available. You can still remove the installed indicator."
                : hasAccess ? "" : "Your existing product subscription is required.")
            : $"Requires Control Center {release!.MinLauncherVersion} or later.";
    }

    public Shared.AtasProductArtifact Artifact { get; }
    public AtasBetaRelease? Release { get; }

    public string Id => Artifact.ProductId;
    public string Name => Artifact.Name;
    public string Description => "Add this SELTAVEX indicator to your ATAS X charts using your existing product access.";
    public string TypeLabel => "INDICATOR";
    public bool IsBeta => true;

    public string? InstalledVersion { get; }
    public string LatestVersion => Release?.Version ?? "Unavailable";
    public bool IsInstalled => !string.IsNullOrEmpty(InstalledVersion);
    public bool IntegrityVerified { get; }
    public bool HasAccess { get; }
    public bool PlatformCompatible { get; }
    public bool LauncherCompatible { get; }
    public string LicenseStatus { get; }
    public string InstalledDisplay => IsInstalled ? $"Installed {InstalledVersion}{(IntegrityVerified ? "" : " · Check needed")}" : "Not installed";
    /// <summary>
    /// Both strings must parse as System.Version, or there is no update. Parts compare numerically,
    /// so installed 1.2.0 against release 1.10.0 gives true.
    /// </summary>
    public bool HasUpdate => IsInstalled && Release is not null && Version.TryParse(InstalledVersion, out var installed) &&
        Version.TryParse(Release.Version, out var latest) && latest > installed;
    /// <summary>
    /// A card whose release is null is never up to date, even when it is installed and verified.
    /// </summary>
    public bool IsUpToDate => IsInstalled && IntegrityVerified && Release is not null && !HasUpdate;
    public bool CanInstall => HasAccess && PlatformCompatible && LauncherCompatible && Release is not null;
    /// <summary>
    /// Enabled only when idle, installable, and something needs doing: a fresh install, an update,
    /// or a repair after a failed integrity check.
    /// </summary>
    public bool CanAct => !IsOperating && CanInstall && (!IsInstalled || HasUpdate || !IntegrityVerified);
    public bool CanRemove => !IsOperating && IsInstalled;
    public string Detail { get; }
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    [ObservableProperty]
    private ProductOperation _operation;

    partial void OnOperationChanged(ProductOperation value)
    {
        OnPropertyChanged(nameof(IsOperating));
        OnPropertyChanged(nameof(CanAct));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(ActionLabel));
    }

    public bool IsOperating => Operation != ProductOperation.Idle;
    /// <summary>
    /// While busy, the label names the running operation. When idle, the checks run in order, so
    /// repair beats update. REPAIR and UPDATE require CanInstall, so otherwise an installed card
    /// shows INSTALLED. For a card that is not installed, missing access is reported before a
    /// missing release.
    /// </summary>
    public string ActionLabel => Operation switch
    {
        ProductOperation.Verifying => "VERIFYING...",
        ProductOperation.Installing => "INSTALLING...",
        ProductOperation.Updating => "UPDATING...",
        ProductOperation.Uninstalling => "REMOVING...",
        _ => IsInstalled && !IntegrityVerified && CanInstall ? "REPAIR" :
            IsInstalled && HasUpdate && CanInstall ? "UPDATE" :
            IsInstalled ? "INSTALLED" :
            !HasAccess ? "LOCKED" : Release is null ? "UNAVAILABLE" : "INSTALL"
    };
}

/*
 * Holds one catalogue entry's server-supplied state as read-only values and derives from it
 * everything a product card shows: category, type label, install and update state, access state
 * and a single action label. Operation is the only value that changes after construction, and
 * changing it raises notifications so the card relabels itself and disables its button while work
 * runs. ActionLabel picks the label by a fixed precedence of running operation, installed state,
 * server action, installability and access. CanAct separately decides whether that button is
 * enabled.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SELTAVEX.ControlCenter.Models;

public sealed partial class Product : ObservableObject
{
    /// <summary>
    /// Ids listed here go to Indicators in ResolveCategory whatever their Type, and matching
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> IndicatorIds = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "seltavex-core",
        "seltavex-real-flow",
        "seltavex-asset-stack",
        "seltavex-cascade",
        "seltavex-edgepulse",
        "seltavex-decision-levels",
        "seltavex-key-levels",
        "seltavex-volume-profile",
        "seltavex-large-order-dots",
        "seltavex-pullback-pro",
        "seltavex-first-flat",
        "seltavex-trend-shift",
        "seltavex-surge",
        "seltavex-institutional-ladder",
        "seltavex-gex"
    };

    /// <summary>
    /// Checked after IndicatorIds, so an id present in both sets would resolve to Indicators.
    /// </summary>
    private static readonly HashSet<string> AutomationIds = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "seltavex-vexa-algo",
        "seltavex-daily-algo",
        "seltavex-prop-engine",
        "seltavex-trend-shift-algo",
        "seltavex-quantum-surge-algo",
        "seltavex-nt8-1s1k-algo"
    };

    /// <summary>
    /// Checked last of the three id sets; some entries appear both with and without the common
    /// prefix, so either form resolves to Utilities.
    /// </summary>
    private static readonly HashSet<string> UtilityIds = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "seltavex-bridge",
        "heartbeat",
        "seltavex-heartbeat",
        "trade-pilot",
        "seltavex-trade-pilot",
        "seltavex-trade-shield",
        "seltavex-day-engine"
    };

    public Product(
        string id,
        string name,
        string description,
        string type,
        string channel,
        bool isFree,
        string installedVersion,
        string latestVersion,
        string licenseStatus,
        bool accessAllowed,
        string? subscribeUrl = null,
        string? noAccessButtonText = null,
        string? noAccessMessage = null,
        bool isInviteOnly = false,
        bool comingSoon = false,
        bool hasPackage = true,
        string? serverAction = null,
        string? blockedReason = null,
        string? blockedMessage = null,
        string? vpsCtaText = null,
        string? vpsCtaButtonText = null,
        string? vpsCtaUrl = null,
        bool hasUserGuide = false)
    {
        Id = id;
        Name = name;
        Description = description;
        Type = type;
        Channel = channel;
        IsFree = isFree;
        InstalledVersion = installedVersion;
        LatestVersion = latestVersion;
        LicenseStatus = licenseStatus;
        AccessAllowed = accessAllowed;
        SubscribeUrl = subscribeUrl;
        NoAccessButtonText = noAccessButtonText;
        NoAccessMessage = noAccessMessage;
        IsInviteOnly = isInviteOnly;
        ComingSoon = comingSoon;
        HasPackage = hasPackage;
        ServerAction = serverAction;
        BlockedReason = blockedReason;
        BlockedMessage = blockedMessage;
        VpsCtaText = vpsCtaText;
        VpsCtaButtonText = vpsCtaButtonText;
        VpsCtaUrl = vpsCtaUrl;
        // A guide is shown when the caller says so or when UserGuideCatalog.HasGuide finds one for
        // the id, so a false flag from the caller cannot hide a guide the catalog knows.
        HasUserGuide = hasUserGuide || UserGuideCatalog.HasGuide(id);
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Type { get; }
    public string Channel { get; }
    public bool IsFree { get; }
    public string InstalledVersion { get; }
    public string LatestVersion { get; }
    public string LicenseStatus { get; }
    public bool AccessAllowed { get; }
    public string? SubscribeUrl { get; }
    public string? NoAccessButtonText { get; }
    public string? NoAccessMessage { get; }
    public bool IsInviteOnly { get; }
    public bool ComingSoon { get; }
    public bool HasPackage { get; }
    public string? ServerAction { get; }
    public string? BlockedReason { get; }
    public string? BlockedMessage { get; }
    public string? VpsCtaText { get; }
    public string? VpsCtaButtonText { get; }
    public string? VpsCtaUrl { get; }

    /// <summary>
    /// None means idle; any other value means a verify, install, update or uninstall is running for
    /// this product.
    /// </summary>
    [ObservableProperty] private ProductOperation _operation = ProductOperation.None;

    /// <summary>
    /// ActionLabel, CanAct and IsOperating are computed from Operation, so without these
    /// notifications bound controls would keep the old label and enabled state.
    /// </summary>
    partial void OnOperationChanged(ProductOperation value)
    {
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(CanAct));
        OnPropertyChanged(nameof(IsOperating));
    }

    /// <summary>
    /// Known platform types collapse to a generic label, so nt8-indicator and mt5-indicator both
    /// show INDICATOR; any other type is shown upper-cased, e.g. custom-tool becomes CUSTOM-TOOL.
    /// </summary>
    public string TypeLabel => Type switch
    {
        "nt8-indicator" or "mt5-indicator" => "INDICATOR",
        "mt5-utility" => "UTILITY",
        "nt8-addon" => "ADDON",
        "nt8-strategy" => "STRATEGY",
        "external-link" => "LINK",
        "windows-utility" => "UTILITY",
        _ => Type.ToUpperInvariant()
    };

    /// <summary>
    /// A null or empty installed version means not installed, and most action properties below key
    /// off this.
    /// </summary>
    public bool IsInstalled => !string.IsNullOrEmpty(InstalledVersion);
    public bool IsBeta => string.Equals(Channel, "beta", System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Access comes from the server flag or from a licence status of Active in any letter case, so
    /// AccessAllowed false with status "active" still counts as access.
    /// </summary>
    public bool HasAccess => AccessAllowed || string.Equals(LicenseStatus, "Active", System.StringComparison.OrdinalIgnoreCase);
    public bool IsOperating => Operation != ProductOperation.None;

    public string Category => ResolveCategory(Id, Type);

    /// <summary>
    /// A dash in LatestVersion is treated like a missing version, so a product that has a package
    /// but a latest version of "-" is not installable and, when not installed, is labelled COMING
    /// SOON.
    /// </summary>
    public bool IsInstallable => HasPackage
        && !ComingSoon
        && !string.IsNullOrWhiteSpace(LatestVersion)
        && LatestVersion != "-";

    /// <summary>
    /// Offers the subscription link only to products that are not installed and lack access, and
    /// not while the server action is a beta request, a pending request or a pending build, which
    /// have their own labels.
    /// </summary>
    public bool CanOpenNoAccessUrl => !IsInstalled
        && !HasAccess
        && ServerAction is not ("request_beta" or "beta_request_pending" or "beta_build_pending")
        && !string.IsNullOrWhiteSpace(SubscribeUrl);

    public bool IsVpsRequestAction => !IsInstalled
        && ServerAction == "request_vps_license";

    /// <summary>
    /// The or belongs to the pattern, so this means not installed and ServerAction equal to either
    /// value.
    /// </summary>
    public bool IsManageMachinesAction => !IsInstalled
        && ServerAction is "vps_ip_mismatch" or "product_bound_to_other_machine";

    public bool IsBetaRequestAction => !IsInstalled
        && ServerAction == "request_beta";

    public bool IsBetaRequestPending => !IsInstalled
        && ServerAction == "beta_request_pending";

    public bool IsBetaBuildPending => !IsInstalled
        && ServerAction == "beta_build_pending";

    /// <summary>
    /// Any non-blank BlockedReason blocks a product that is not installed, and CanAct then refuses
    /// a plain install even with access.
    /// </summary>
    public bool IsMachinePolicyBlocked => !IsInstalled
        && !string.IsNullOrWhiteSpace(BlockedReason);

    /// <summary>
    /// Does not depend on install state; it needs both the second_machine_denied action and a
    /// non-blank VPS link.
    /// </summary>
    public bool CanOpenVpsCta => ServerAction == "second_machine_denied"
        && !string.IsNullOrWhiteSpace(VpsCtaUrl);

    public bool HasUserGuide { get; }

    public bool ShowAccessMessage => IsNoAccessCta || IsMachinePolicyBlocked;

    public bool RequiresNt8Closed => Type is "nt8-indicator" or "nt8-addon" or "nt8-strategy" or "windows-utility";

    /// <summary>
    /// True whenever the product is not installed, lacks access and is not flagged coming soon,
    /// regardless of ServerAction.
    /// </summary>
    public bool IsNoAccessCta => !IsInstalled && !HasAccess && !ComingSoon;

    /// <summary>
    /// Example: not installed, ComingSoon false and LatestVersion "-" gives true, because
    /// IsInstallable is false.
    /// </summary>
    public bool IsComingSoon => !IsInstalled && (ComingSoon || !IsInstallable);

    /// <summary>
    /// Takes the first available text: the server's BlockedMessage, then NoAccessMessage, then a
    /// generic line chosen by IsInviteOnly.
    /// </summary>
    public string? NoAccessDisplayMessage => BlockedMessage ?? NoAccessMessage ?? (IsInviteOnly ? "Invite-only access" : "Subscription required");

    public bool HasUpdate
    {
        // If either version fails System.Version parsing, the strings are compared character by
        // character, so latest 1.0b against installed 1.0a reports an update.
        get
        {
            // Without an installed version or a real latest version there is nothing to compare.
            if (!IsInstalled || string.IsNullOrEmpty(LatestVersion) || LatestVersion == "-") return false;
            
            // Try to parse as standard v1.0.0 first
            if (System.Version.TryParse(InstalledVersion, out var i) && System.Version.TryParse(LatestVersion, out var l))
            {
                // Numeric comparison: installed 1.2.9 and latest 1.10.0 gives true, whereas a
                // character comparison would give false because '1' sorts before '2'.
                return l > i;
            }
            
            // Support custom strings
            return string.CompareOrdinal(LatestVersion, InstalledVersion) > 0;
        }
    }

    /// <summary>
    /// An installed product with no usable latest version counts as up to date, since HasUpdate is
    /// then false.
    /// </summary>
    public bool IsUpToDate => IsInstalled && !HasUpdate;
    public string InstalledDisplay => IsInstalled ? "Installed " + InstalledVersion : "Not installed";

    /// <summary>
    /// A running operation overrides everything else. Otherwise order matters: an installed product
    /// shows UPDATE only when it has an update, access and an installable package, and UNINSTALL in
    /// every other case. For products not installed, the server actions are tested first, then
    /// coming soon, then access. Example: not installed, no server action, installable, no access
    /// and NoAccessButtonText "subscribe" gives SUBSCRIBE; with no button text it gives LOCKED.
    /// </summary>
    public string ActionLabel => Operation switch
    {
        ProductOperation.Verifying => "Verifying...",
        ProductOperation.Installing => "Installing...",
        ProductOperation.Updating => "Updating...",
        ProductOperation.Uninstalling => "Uninstalling...",
        _ => IsInstalled && HasUpdate && HasAccess && IsInstallable
            ? "UPDATE"
            : IsInstalled
                ? "UNINSTALL"
                : ServerAction == "request_vps_license"
                    ? "REQUEST VPS LICENSE"
                    : ServerAction == "second_machine_pending"
                        ? "PENDING REVIEW"
                        : ServerAction == "second_machine_denied"
                            ? "DENIED"
                            : ServerAction == "request_beta"
                                ? "REQUEST BETA"
                                : ServerAction == "beta_request_pending"
                                    ? "BETA REQUEST PENDING"
                                    : ServerAction == "beta_build_pending"
                                        ? "BETA ACCESS APPROVED  BUILD PENDING"
                                        : ServerAction is "vps_ip_mismatch" or "product_bound_to_other_machine"
                                            ? "MANAGE MACHINES"
                                            : ComingSoon || !IsInstallable
                                                ? "COMING SOON"
                                                : HasAccess
                                                    ? "INSTALL"
                                                    : !string.IsNullOrWhiteSpace(NoAccessButtonText) ? NoAccessButtonText.ToUpperInvariant() : "LOCKED"
    };

    /// <summary>
    /// Enabled only while idle. Installed products can always be acted on; for others one of the
    /// request, machine, VPS-link, install or subscription routes must apply. PENDING REVIEW and
    /// the beta pending states match none of the server-action routes, so they stay disabled unless
    /// access with an installable package holds.
    /// </summary>
    public bool CanAct => Operation == ProductOperation.None
        && (
            IsInstalled
            || IsBetaRequestAction
            || IsVpsRequestAction
            || IsManageMachinesAction
            || CanOpenVpsCta
            || (HasAccess && IsInstallable && !IsMachinePolicyBlocked)
            || CanOpenNoAccessUrl
        );

    /// <summary>
    /// The explicit id lists take priority over type, so an id in UtilityIds is a utility even when
    /// typed nt8-indicator; unknown types fall back to Utilities.
    /// </summary>
    public static string ResolveCategory(string id, string type)
    {
        if (IndicatorIds.Contains(id)) return "Indicators";
        if (AutomationIds.Contains(id)) return "Automation";
        if (UtilityIds.Contains(id)) return "Utilities";

        return type switch
        {
            "nt8-indicator" or "mt5-indicator" => "Indicators",
            "nt8-strategy" => "Automation",
            "nt8-addon" or "mt5-utility" => "Utilities",
            "windows-utility" => "Utilities",
            "external-link" => "External",
            _ => "Utilities"
        };
    }
}

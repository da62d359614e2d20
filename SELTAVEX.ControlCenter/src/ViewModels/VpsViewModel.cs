/*
 * Backs a screen for picking a hosting plan. Eight fixed offers, two groups by four plans, sit in
 * an ignore-case dictionary keyed by "group:plan", and one selected offer drives every display
 * property. The group and plan commands each keep the other half of the current selection and
 * rebuild the key, so switching group keeps the plan size and switching plan keeps the group.
 * Replacing SelectedOffer raises change notifications for every derived property listed on its
 * field. The two open commands pass a URL to the browser launcher and report success, or the
 * exception message, through StatusMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.ViewModels;

public partial class VpsViewModel : ObservableObject
{
    /// <summary>
    /// Group and plan keys are stored in lowercase, and SelectOffer lowercases its input, so the
    /// keys it builds match these constants. The dictionary's ignore-case comparer would match them
    /// in any case as well.
    /// </summary>
    private const string StandardGroup = "standard";
    private const string PerformanceGroup = "performance";
    private const string LitePlan = "lite";
    private const string ProPlan = "pro";
    private const string UltraPlan = "ultra";
    private const string DedicatedPlan = "dedicated";

    /// <summary>
    /// Prices, discounts and savings are preformatted text, not computed. Each discount is the
    /// monthly price minus the amount due today, e.g. $59.99 − $24.00 gives -$35.99 for the
    /// standard Lite entry. Each entry's GroupKey and PlanKey must match the key it is stored
    /// under, because the selection commands read them back from SelectedOffer to build the next
    /// key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, VpsOffer> Offers =
        new Dictionary<string, VpsOffer>(StringComparer.OrdinalIgnoreCase)
        {
            [Key(StandardGroup, LitePlan)] = new(
                StandardGroup,
                LitePlan,
                "Standard",
                "AMD EPYC",
                "VPS Lite",
                "Lite",
                "4x cores",
                "8 GB DDR4",
                "75 GB NVMe",
                "Perfect for 1-2 charts/strategies",
                "$59.99",
                "$24.00",
                "-$35.99",
                "$108",
                "https://www.quantvps.com/pricing?plan=lite&promo=BH&group=standard"),
            [Key(StandardGroup, ProPlan)] = new(
                StandardGroup,
                ProPlan,
                "Standard",
                "AMD EPYC",
                "VPS Pro",
                "Pro",
                "6x cores",
                "16 GB DDR4",
                "150 GB NVMe",
                "Perfect for 3-4 charts/strategies",
                "$99.99",
                "$40.00",
                "-$59.99",
                "$180",
                "https://www.quantvps.com/pricing?plan=pro&promo=BH&group=standard"),
            [Key(StandardGroup, UltraPlan)] = new(
                StandardGroup,
                UltraPlan,
                "Standard",
                "AMD EPYC",
                "VPS Ultra",
                "Ultra",
                "12x cores",
                "32 GB DDR4",
                "300 GB NVMe",
                "Perfect for 5+ charts/strategies",
                "$189.99",
                "$76.00",
                "-$113.99",
                "$342",
                "https://www.quantvps.com/pricing?plan=ultra&promo=BH&group=standard"),
            [Key(StandardGroup, DedicatedPlan)] = new(
                StandardGroup,
                DedicatedPlan,
                "Standard",
                "AMD EPYC",
                "Dedicated",
                "Dedicated",
                "12x+ cores",
                "128 GB DDR4",
                "1 TB NVMe",
                "Perfect for 6+ charts/strategies",
                "$299.99",
                "$120.00",
                "-$179.99",
                "$540",
                "https://www.quantvps.com/pricing?plan=dedicated&promo=BH&group=standard"),
            [Key(PerformanceGroup, LitePlan)] = new(
                PerformanceGroup,
                LitePlan,
                "Performance",
                "AMD Ryzen",
                "VPS Lite+",
                "Lite+",
                "4x cores",
                "8 GB DDR5",
                "75 GB NVMe",
                "Perfect for 1-2 charts/strategies",
                "$79.99",
                "$32.00",
                "-$47.99",
                "$144",
                "https://www.quantvps.com/pricing?plan=lite&promo=BH&group=performance"),
            [Key(PerformanceGroup, ProPlan)] = new(
                PerformanceGroup,
                ProPlan,
                "Performance",
                "AMD Ryzen",
                "VPS Pro+",
                "Pro+",
                "6x cores",
                "16 GB DDR5",
                "150 GB NVMe",
                "Perfect for 3-4 charts/strategies",
                "$129.99",
                "$52.00",
                "-$77.99",
                "$234",
                "https://www.quantvps.com/pricing?plan=pro&promo=BH&group=performance"),
            [Key(PerformanceGroup, UltraPlan)] = new(
                PerformanceGroup,
                UltraPlan,
                "Performance",
                "AMD Ryzen",
                "VPS Ultra+",
                "Ultra+",
                "8x cores",
                "32 GB DDR5",
                "300 GB NVMe",
                "Perfect for 5+ charts/strategies",
                "$199.99",
                "$80.00",
                "-$119.99",
                "$360",
                "https://www.quantvps.com/pricing?plan=ultra&promo=BH&group=performance"),
            [Key(PerformanceGroup, DedicatedPlan)] = new(
                PerformanceGroup,
                DedicatedPlan,
                "Performance",
                "AMD Ryzen",
                "Dedicated+",
                "Dedicated+",
                "12x+ cores",
                "128 GB DDR5",
                "2 TB+ NVMe",
                "Perfect for 6+ charts/strategies",
                "$399.99",
                "$160.00",
                "-$239.99",
                "$720",
                "https://www.quantvps.com/pricing?plan=dedicated&promo=BH&group=performance")
        };
    /// <summary>
    /// Falls back to a new BrowserLauncher when the constructor gets none, and every Open call goes
    /// through it.
    /// </summary>
    private readonly IBrowserLauncher _browser;

    /// <summary>
    /// This is the screen's single piece of selection state. Each property that reads SelectedOffer
    /// is listed here so that bindings refresh when it changes; a derived property left off this
    /// list would show stale values. The generated setter raises nothing when the new offer equals
    /// the current one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CheckoutUrl))]
    [NotifyPropertyChangedFor(nameof(SelectedPlanName))]
    [NotifyPropertyChangedFor(nameof(SelectedPlanLabel))]
    [NotifyPropertyChangedFor(nameof(SelectedGroupName))]
    [NotifyPropertyChangedFor(nameof(SelectedGroupProcessor))]
    [NotifyPropertyChangedFor(nameof(SelectedCpu))]
    [NotifyPropertyChangedFor(nameof(SelectedMemory))]
    [NotifyPropertyChangedFor(nameof(SelectedStorage))]
    [NotifyPropertyChangedFor(nameof(SelectedChartFit))]
    [NotifyPropertyChangedFor(nameof(SelectedMonthlyPrice))]
    [NotifyPropertyChangedFor(nameof(SelectedDueToday))]
    [NotifyPropertyChangedFor(nameof(SelectedDiscount))]
    [NotifyPropertyChangedFor(nameof(SelectedAnnualSavings))]
    [NotifyPropertyChangedFor(nameof(SelectedCheckoutTitle))]
    [NotifyPropertyChangedFor(nameof(SelectedCheckoutButtonText))]
    [NotifyPropertyChangedFor(nameof(SelectedFeatureSummary))]
    [NotifyPropertyChangedFor(nameof(LitePlanLabel))]
    [NotifyPropertyChangedFor(nameof(ProPlanLabel))]
    [NotifyPropertyChangedFor(nameof(UltraPlanLabel))]
    [NotifyPropertyChangedFor(nameof(DedicatedPlanLabel))]
    [NotifyPropertyChangedFor(nameof(IsStandardGroupSelected))]
    [NotifyPropertyChangedFor(nameof(IsPerformanceGroupSelected))]
    [NotifyPropertyChangedFor(nameof(IsLitePlanSelected))]
    [NotifyPropertyChangedFor(nameof(IsProPlanSelected))]
    [NotifyPropertyChangedFor(nameof(IsUltraPlanSelected))]
    [NotifyPropertyChangedFor(nameof(IsDedicatedPlanSelected))]
    private VpsOffer _selectedOffer;
    /// <summary>
    /// Set after each open attempt and cleared nowhere in this class, so the last result stays
    /// visible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string _statusMessage;

    /// <summary>
    /// Starts on the standard Lite offer. Because the backing field is assigned directly rather
    /// than the property, no change events fire during construction.
    /// </summary>
    public VpsViewModel(IBrowserLauncher? browser = null)
    {
        _browser = browser ?? new BrowserLauncher();
        _selectedOffer = Offers[Key(StandardGroup, LitePlan)];
    }
    /// <summary>
    /// Raised by the Back command; if nothing has subscribed, the command does nothing.
    /// </summary>
    public event EventHandler? BackRequested;

    public string CheckoutUrl => SelectedOffer.CheckoutUrl;
    public string GarroNixVpsUrl => "https://www.vendor-site.example/vps";
    public string PartnerCopy =>
        "Automation and HeartBeat are intended to run on an approved VPS. You can use your own VPS provider. If you need one, SELTAVEX has a partner VPS option for our community with 60% off the first month.";

    /// <summary>
    /// These pass-through properties hold no state of their own and change only when SelectedOffer
    /// is replaced.
    /// </summary>
    public string SelectedPlanName => SelectedOffer.Name;
    public string SelectedPlanLabel => SelectedOffer.PlanLabel;
    public string SelectedGroupName => SelectedOffer.GroupName;
    public string SelectedGroupProcessor => SelectedOffer.GroupProcessor;
    public string SelectedCpu => SelectedOffer.Cpu;
    public string SelectedMemory => SelectedOffer.Memory;
    public string SelectedStorage => SelectedOffer.Storage;
    public string SelectedChartFit => SelectedOffer.ChartFit;
    public string SelectedMonthlyPrice => SelectedOffer.MonthlyPrice;
    public string SelectedDueToday => SelectedOffer.DueToday;
    public string SelectedDiscount => SelectedOffer.Discount;
    /// <summary>
    /// Prefixes the stored savings text, e.g. "$108" becomes "Save $108".
    /// </summary>
    public string SelectedAnnualSavings => "Save " + SelectedOffer.AnnualSavings;
    public string SelectedCheckoutTitle => "QuantVPS " + SelectedOffer.PlanLabel;
    /// <summary>
    /// Only the plan label is uppercased, so for Pro+ the button text contains "PRO+".
    /// </summary>
    public string SelectedCheckoutButtonText => "OPEN QUANTVPS " + SelectedOffer.PlanLabel.ToUpperInvariant() + " CHECKOUT";
    /// <summary>
    /// Removes the "Perfect for " lead from ChartFit, ignoring case, and wraps what remains. For
    /// example, VPS Pro+ with "Perfect for 3-4 charts/strategies" gives "VPS Pro+ is sized for 3-4
    /// charts/strategies …". A ChartFit without that prefix is used whole.
    /// </summary>
    public string SelectedFeatureSummary =>
        SelectedOffer.Name + " is sized for " + SelectedOffer.ChartFit
            .Replace("Perfect for ", string.Empty, StringComparison.OrdinalIgnoreCase) + " on NinjaTrader.";
    /// <summary>
    /// These captions come from the current group, not from the offer table. They match each
    /// group's PlanLabel values, so renaming a label in the table needs the same change here.
    /// </summary>
    public string LitePlanLabel => IsPerformanceGroupSelected ? "Lite+" : "Lite";
    public string ProPlanLabel => IsPerformanceGroupSelected ? "Pro+" : "Pro";
    public string UltraPlanLabel => IsPerformanceGroupSelected ? "Ultra+" : "Ultra";
    public string DedicatedPlanLabel => IsPerformanceGroupSelected ? "Dedicated+" : "Dedicated";

    /// <summary>
    /// Each flag is checked against the selected offer's own keys, so for any offer in the table
    /// exactly one group flag and one plan flag are true.
    /// </summary>
    public bool IsStandardGroupSelected => string.Equals(SelectedOffer.GroupKey, StandardGroup, StringComparison.OrdinalIgnoreCase);
    public bool IsPerformanceGroupSelected => string.Equals(SelectedOffer.GroupKey, PerformanceGroup, StringComparison.OrdinalIgnoreCase);
    public bool IsLitePlanSelected => string.Equals(SelectedOffer.PlanKey, LitePlan, StringComparison.OrdinalIgnoreCase);
    public bool IsProPlanSelected => string.Equals(SelectedOffer.PlanKey, ProPlan, StringComparison.OrdinalIgnoreCase);
    public bool IsUltraPlanSelected => string.Equals(SelectedOffer.PlanKey, UltraPlan, StringComparison.OrdinalIgnoreCase);
    public bool IsDedicatedPlanSelected => string.Equals(SelectedOffer.PlanKey, DedicatedPlan, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// False when StatusMessage is null, empty or only whitespace.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Switches group but keeps the current plan size. For example, from standard Pro the parameter
    /// "performance" selects Pro+.
    /// </summary>
    [RelayCommand]
    private void SelectVpsGroup(string group) =>
        SelectOffer(group, SelectedOffer.PlanKey);

    /// <summary>
    /// Switches plan but keeps the current group. The parameter arrives as the command's string
    /// argument.
    /// </summary>
    [RelayCommand]
    private void SelectVpsPlan(string plan) =>
        SelectOffer(SelectedOffer.GroupKey, plan);

    /// <summary>
    /// Opens the checkout of whichever offer is selected at the moment of the call.
    /// </summary>
    [RelayCommand]
    private void OpenCheckout() => Open(CheckoutUrl, SelectedPlanName + " checkout opened.");

    [RelayCommand]
    private void OpenGarroNixVpsPage() => Open(GarroNixVpsUrl, "SELTAVEX VPS page opened.");

    /// <summary>
    /// A blank group falls back to standard and a blank plan to Lite. An unrecognised group or plan
    /// leaves the selection unchanged and shows no message.
    /// </summary>
    private void SelectOffer(string group, string plan)
    {
        // Trimmed and lowercased, so " Performance " and "performance" select the same offer.
        var normalizedGroup = NormalizeKey(group, StandardGroup);
        var normalizedPlan = NormalizeKey(plan, LitePlan);
        if (!Offers.TryGetValue(Key(normalizedGroup, normalizedPlan), out var offer))
            return;

        // Assigned through the generated property setter so that every dependent property sends
        // its notification.
        SelectedOffer = offer;
    }

    /// <summary>
    /// The success message is set only after the launcher returns. Any exception the launcher
    /// throws is caught and its message shown instead, so a failed launch does not escape the
    /// command.
    /// </summary>
    private void Open(string url, string successMessage)
    {
        try
        {
            _browser.Open(url);
            StatusMessage = successMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open link: " + ex.Message;
        }
    }

    /// <summary>
    /// For example, null or "  " gives the fallback, and " ULTRA " gives "ultra".
    /// </summary>
    private static string NormalizeKey(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant();

    /// <summary>
    /// For example, Key("performance", "pro") gives "performance:pro".
    /// </summary>
    private static string Key(string group, string plan) => group + ":" + plan;
}

/// <summary>
/// Immutable description of one offer. Being a record, it compares by value, which is how the
/// SelectedOffer setter recognises and skips an assignment that changes nothing.
/// </summary>
public sealed record VpsOffer(
    string GroupKey,
    string PlanKey,
    string GroupName,
    string GroupProcessor,
    string Name,
    string PlanLabel,
    string Cpu,
    string Memory,
    string Storage,
    string ChartFit,
    string MonthlyPrice,
    string DueToday,
    string Discount,
    string AnnualSavings,
    string CheckoutUrl);

/*
 * Backs a screen that loads a customer's chat access state from the API client and lets them claim
 * it with a username, open the invite link and finish role setup. Each command calls the API,
 * passes the response through ApplyDiscord into observable properties, and reports progress in
 * DiscordActionStatus. IsBusy is shared by the three API commands and is part of every CanExecute
 * check. The computed Can and Show properties have no backing fields, so the partial change hooks
 * at the bottom raise their notifications and re-query the commands.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.Shared.Dtos;
using Serilog;

namespace SELTAVEX.ControlCenter.ViewModels;

public partial class DiscordAccessViewModel : ObservableObject
{
    private readonly IApiClient _api;
    private readonly IBrowserLauncher _browser;
    private readonly ILogger _log = Log.ForContext<DiscordAccessViewModel>();

    [ObservableProperty]
    private bool _eligible;

    [ObservableProperty]
    private bool _linked;

    [ObservableProperty]
    private string? _discordUsername;

    [ObservableProperty]
    private string _discordUsernameInput = string.Empty;

    [ObservableProperty]
    private bool _discordUserIdPresent;

    [ObservableProperty]
    private string? _joinUrl;

    [ObservableProperty]
    private string _discordStatus = "Loading";

    [ObservableProperty]
    private string _discordMessage = "Loading Discord access...";

    [ObservableProperty]
    private string _roleSummaryText = "Loading";

    [ObservableProperty]
    private string _lastSyncText = "Never";

    [ObservableProperty]
    private string? _discordActionStatus;

    [ObservableProperty]
    private bool _isBusy;

    public DiscordAccessViewModel(IApiClient api, IBrowserLauncher? browser = null)
    {
        _api = api;
        // A default launcher is created when none is supplied, so _browser is never null.
        _browser = browser ?? new BrowserLauncher();
        // Fire-and-forget load: the constructor returns before data arrives, so the initial
        // "Loading" texts stay on screen until ApplyDiscord or the catch block replaces them.
        // Failures are caught inside the method, so the discarded task carries no exception.
        _ = RefreshDiscordAccessAsync();
    }

    /// <summary>
    /// Raised only by the Back command; what happens next is up to the subscribers.
    /// </summary>
    public event EventHandler? BackRequested;

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public async Task RefreshDiscordAccessAsync()
    {
        // Stops overlapping refreshes; claim and sync have no such check and depend on their
        // CanExecute including !IsBusy.
        if (IsBusy)
            return;

        IsBusy = true;
        // Clears the result line of any earlier action before a new load.
        DiscordActionStatus = null;

        try
        {
            var response = await _api.GetDiscordAccessAsync();
            ApplyDiscord(response);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not load Discord access");
            // Only the display texts change on failure; Eligible, Linked and the other flags keep
            // their previous values.
            DiscordStatus = "Unavailable";
            DiscordMessage = "Discord access status is unavailable.";
            RoleSummaryText = "No Discord roles are currently included.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanClaimDiscordAccess))]
    private async Task ClaimDiscordAccess()
    {
        // Blank or whitespace input returns before IsBusy is set, so nothing is sent. Otherwise
        // the value is trimmed, so "  name " is sent as "name".
        if (string.IsNullOrWhiteSpace(DiscordUsernameInput))
        {
            DiscordActionStatus = "Enter your Discord username first.";
            return;
        }

        IsBusy = true;
        DiscordActionStatus = "Saving Discord username...";

        try
        {
            var response = await _api.ClaimDiscordAccessAsync(DiscordUsernameInput.Trim());
            ApplyDiscord(response);
            DiscordActionStatus = "Discord username saved.";
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Discord access claim failed");
            // The exception's own message is shown to the user after a fixed prefix.
            DiscordActionStatus = $"Could not claim Discord access: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanJoinDiscord))]
    private void JoinDiscord()
    {
        // JoinDiscord never sets IsBusy, because it only opens a link and makes no API call.
        if (string.IsNullOrWhiteSpace(JoinUrl))
            return;

        try
        {
            _browser.Open(JoinUrl);
            DiscordActionStatus = "Discord invite opened.";
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not open Discord invite");
            DiscordActionStatus = $"Could not open Discord invite: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanSyncDiscordRoles))]
    private async Task SyncDiscordRoles()
    {
        IsBusy = true;
        DiscordActionStatus = "Finishing Discord setup...";

        try
        {
            var response = await _api.SyncDiscordAccessAsync();
            ApplyDiscord(response);
            // The check uses the formatted text, so it depends on FormatStatus turning "active"
            // into "Active".
            DiscordActionStatus = DiscordStatus == "Active"
                ? "Discord setup is complete."
                : "Discord setup checked.";
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not finish Discord setup");
            DiscordActionStatus = $"Could not finish Discord setup: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyDiscord(DiscordAccessMeResponse response)
    {
        Eligible = response.Eligible;
        Linked = response.Linked;
        DiscordUsername = response.DiscordUsername;
        // A null username from the server keeps what the user typed. If the input is "abc" and the
        // response username is null, the box still shows "abc"; if the response has "xyz", the box
        // becomes "xyz".
        DiscordUsernameInput = response.DiscordUsername ?? DiscordUsernameInput;
        DiscordUserIdPresent = response.DiscordUserIdPresent;
        JoinUrl = response.JoinUrl;
        DiscordStatus = FormatStatus(response.Status);
        DiscordMessage = response.Message;
        // MappedRoles is joined with commas, so roles A and B become "A, B". An empty list shows
        // the fallback sentence instead.
        RoleSummaryText = response.MappedRoles.Count == 0
            ? "No Discord roles are currently included."
            : string.Join(", ", response.MappedRoles);
        // A null LastSyncAt shows "Never". Otherwise the time is converted to local time and
        // printed in the short "g" date-and-time pattern of the current culture.
        LastSyncText = response.LastSyncAt?.ToLocalTime().ToString("g") ?? "Never";
    }

    /// <summary>
    /// Known status codes map to display text. Any other code is shown unchanged, so "pending"
    /// appears as "pending".
    /// </summary>
    private static string FormatStatus(string status) => status switch
    {
        "not_eligible" => "Not eligible",
        "not_claimed" => "Not claimed",
        "claimed_not_joined" => "Claimed, not joined",
        "joined_pending_sync" => "Joined, pending sync",
        "active" => "Active",
        "sync_failed" => "Sync failed",
        _ => status
    };

    public bool HasDiscordUsername => !string.IsNullOrWhiteSpace(DiscordUsername);
    public bool NoDiscordUsername => !HasDiscordUsername;
    public bool HasDiscordActionStatus => !string.IsNullOrWhiteSpace(DiscordActionStatus);
    /// <summary>
    /// Claiming is allowed only while no user id is recorded. Once DiscordUserIdPresent becomes
    /// true, the claim and sync controls are hidden and disabled.
    /// </summary>
    public bool CanClaimDiscordAccess => Eligible && !DiscordUserIdPresent && !IsBusy;
    public bool CanJoinDiscord => Eligible && !IsBusy && !string.IsNullOrWhiteSpace(JoinUrl);
    /// <summary>
    /// Sync needs Linked to be true and no user id yet, so it covers the step between claiming and
    /// completed setup.
    /// </summary>
    public bool CanSyncDiscordRoles => Eligible && Linked && !DiscordUserIdPresent && !IsBusy;
    /// <summary>
    /// ShowClaimControls ignores IsBusy, so the controls stay visible and only their command is
    /// disabled while a call runs.
    /// </summary>
    public bool ShowClaimControls => Eligible && !DiscordUserIdPresent;
    public bool ShowJoinButton => CanJoinDiscord;
    public bool ShowSyncButton => CanSyncDiscordRoles;

    /// <summary>
    /// If a Can or Show property gains a new input, that input's change hook must raise the
    /// property and re-query the command, or the view keeps stale values.
    /// </summary>
    partial void OnEligibleChanged(bool value)
    {
        OnPropertyChanged(nameof(CanClaimDiscordAccess));
        OnPropertyChanged(nameof(CanJoinDiscord));
        OnPropertyChanged(nameof(CanSyncDiscordRoles));
        OnPropertyChanged(nameof(ShowClaimControls));
        OnPropertyChanged(nameof(ShowJoinButton));
        OnPropertyChanged(nameof(ShowSyncButton));
        ClaimDiscordAccessCommand.NotifyCanExecuteChanged();
        JoinDiscordCommand.NotifyCanExecuteChanged();
        SyncDiscordRolesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Linked affects only the sync property and the sync command.
    /// </summary>
    partial void OnLinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSyncDiscordRoles));
        OnPropertyChanged(nameof(ShowSyncButton));
        SyncDiscordRolesCommand.NotifyCanExecuteChanged();
    }

    partial void OnDiscordUsernameChanged(string? value)
    {
        OnPropertyChanged(nameof(HasDiscordUsername));
        OnPropertyChanged(nameof(NoDiscordUsername));
    }

    partial void OnDiscordUserIdPresentChanged(bool value)
    {
        OnPropertyChanged(nameof(CanClaimDiscordAccess));
        OnPropertyChanged(nameof(CanSyncDiscordRoles));
        OnPropertyChanged(nameof(ShowClaimControls));
        OnPropertyChanged(nameof(ShowSyncButton));
        ClaimDiscordAccessCommand.NotifyCanExecuteChanged();
        SyncDiscordRolesCommand.NotifyCanExecuteChanged();
    }

    partial void OnJoinUrlChanged(string? value)
    {
        OnPropertyChanged(nameof(CanJoinDiscord));
        OnPropertyChanged(nameof(ShowJoinButton));
        JoinDiscordCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the status line's visibility in step with its text.
    /// </summary>
    partial void OnDiscordActionStatusChanged(string? value)
        => OnPropertyChanged(nameof(HasDiscordActionStatus));

    /// <summary>
    /// ShowClaimControls is left out here because it does not read IsBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanClaimDiscordAccess));
        OnPropertyChanged(nameof(CanJoinDiscord));
        OnPropertyChanged(nameof(CanSyncDiscordRoles));
        OnPropertyChanged(nameof(ShowJoinButton));
        OnPropertyChanged(nameof(ShowSyncButton));
        ClaimDiscordAccessCommand.NotifyCanExecuteChanged();
        JoinDiscordCommand.NotifyCanExecuteChanged();
        SyncDiscordRolesCommand.NotifyCanExecuteChanged();
    }
}

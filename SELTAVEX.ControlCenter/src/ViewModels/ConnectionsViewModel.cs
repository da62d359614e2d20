/*
 * Backs the connections screen: it holds a child access view model plus its own chat-community
 * link state and alerts-channel state, each loaded through the API client and turned into display
 * text and command availability. Separate busy flags guard the two areas. Changing a busy,
 * connected, eligible or URL value re-raises the derived Can* properties and tells the matching
 * commands to re-check CanExecute. Link, check and unlink actions call the API and then reload
 * state through LoadDiscordStateAsync. Failures are logged as warnings and shown as fallback text
 * instead of being rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.Shared.Dtos;
using Serilog;

namespace SELTAVEX.ControlCenter.ViewModels;

public partial class ConnectionsViewModel : ObservableObject
{
    private readonly ILogger _log = Log.ForContext<ConnectionsViewModel>();
    private readonly IApiClient _api;
    private readonly IBrowserLauncher _browser;

    public ConnectionsViewModel(IApiClient api, IBrowserLauncher? browser = null)
    {
        _api = api;
        // When no launcher is passed in, a default BrowserLauncher is used, so callers can supply
        // their own.
        _browser = browser ?? new BrowserLauncher();
        Discord = new DiscordAccessViewModel(api, _browser);
        // A constructor cannot await, so the task is discarded. API errors are caught inside
        // RefreshTelegramAsync. IsTelegramBusy stays true until this load finishes, so an early
        // refresh returns without doing anything.
        _ = RefreshTelegramAsync();
    }

    public DiscordAccessViewModel Discord { get; }
    /// <summary>
    /// A public delegate field that receives a title and a message and returns true to go ahead. If
    /// nothing is assigned, the null result counts as a refusal in UnlinkDiscord.
    /// </summary>
    public Func<string, string, bool>? ConfirmationRequested;
    public event EventHandler? BackRequested;

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public async Task RefreshConnectionsAsync()
    {
        // A call made while a refresh is running returns at once instead of queuing.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            // Both refreshes run at the same time. If one throws, WhenAll rethrows after both have
            // finished, and the finally block still clears the flag. RefreshTelegramAsync has its
            // own busy guard, so it may return early here.
            await Task.WhenAll(
                Discord.RefreshDiscordAccessAsync(),
                RefreshTelegramAsync());
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [ObservableProperty] private bool _isRefreshing;

    [RelayCommand]
    private async Task RefreshDiscordAsync()
    {
        if (IsDiscordBusy) return;
        IsDiscordBusy = true;
        try
        {
            await LoadDiscordStateAsync();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not load Discord connection");
            // Setting connected and eligible to false disables Sync and Unlink through
            // RaiseDiscordCommands. The display name and last-check text keep their earlier
            // values.
            DiscordConnected = false;
            DiscordEligible = false;
            DiscordStatus = "Unavailable";
            DiscordMessage = "Discord connection status is unavailable.";
            DiscordRoleSummary = "No Discord roles are currently included.";
        }
        finally
        {
            IsDiscordBusy = false;
        }
    }

    [ObservableProperty] private bool _isDiscordBusy;
    [ObservableProperty] private bool _discordConnected;
    [ObservableProperty] private bool _discordEligible;

    partial void OnIsDiscordBusyChanged(bool value) => RaiseDiscordCommands();
    partial void OnDiscordConnectedChanged(bool value) => RaiseDiscordCommands();
    partial void OnDiscordEligibleChanged(bool value) => RaiseDiscordCommands();

    private void RaiseDiscordCommands()
    {
        OnPropertyChanged(nameof(CanConnectDiscord));
        OnPropertyChanged(nameof(CanSyncDiscord));
        OnPropertyChanged(nameof(CanUnlinkDiscord));
        // CanExecute of a generated command is not re-evaluated on its own, so each command is
        // notified explicitly.
        ConnectDiscordCommand.NotifyCanExecuteChanged();
        SyncDiscordCommand.NotifyCanExecuteChanged();
        UnlinkDiscordCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty] private string? _discordDisplayName;
    [ObservableProperty] private string _discordStatus = "Loading";
    [ObservableProperty] private string _discordMessage = "Checking your Discord connection...";
    [ObservableProperty] private string _discordRoleSummary = "Loading";
    [ObservableProperty] private string _discordLastSyncText = "Never";
    [ObservableProperty]
    private string? _discordActionStatus;

    partial void OnDiscordActionStatusChanged(string? value) => OnPropertyChanged(nameof(HasDiscordActionStatus));

    public bool CanConnectDiscord => !IsDiscordBusy;
    /// <summary>
    /// Example: connected with eligible false means Sync is disabled while Unlink stays enabled.
    /// </summary>
    public bool CanSyncDiscord => DiscordConnected && DiscordEligible && !IsDiscordBusy;
    public bool CanUnlinkDiscord => DiscordConnected && !IsDiscordBusy;
    public bool HasDiscordActionStatus => !string.IsNullOrWhiteSpace(DiscordActionStatus);

    [RelayCommand(CanExecute = nameof(CanConnectDiscord))]
    private async Task ConnectDiscord()
    {
        // There is no re-entry check here. The command's CanExecute, which requires
        // !IsDiscordBusy, prevents overlapping runs, and setting the flag disables all three
        // commands.
        IsDiscordBusy = true;
        DiscordActionStatus = "Opening secure Discord authorization...";
        try
        {
            var authorization = await _api.StartDiscordLinkAsync();
            // Linking finishes in the browser, outside this app, so state is not reloaded here.
            // The user has to refresh afterwards.
            _browser.Open(authorization.AuthorizationUrl);
            DiscordActionStatus = "Complete Discord authorization in your browser, then refresh connections.";
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not start Discord connection");
            DiscordActionStatus = $"Could not connect Discord: {ex.Message}";
        }
        finally
        {
            IsDiscordBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSyncDiscord))]
    private async Task SyncDiscord()
    {
        IsDiscordBusy = true;
        DiscordActionStatus = "Checking Discord setup...";
        try
        {
            await _api.SyncDiscordAccessAsync();
            // Reloading shows the roles and last check as updated by the server. An exception from
            // either call reaches the catch and is reported as a failed check.
            await LoadDiscordStateAsync();
            DiscordActionStatus = "Discord setup checked.";
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Discord setup check failed");
            DiscordActionStatus = $"Could not check Discord setup: {ex.Message}";
        }
        finally
        {
            IsDiscordBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUnlinkDiscord))]
    private async Task UnlinkDiscord()
    {
        // A refusal or an unset delegate returns before any state or status text changes.
        if (ConfirmationRequested?.Invoke("Unlink Discord", "Unlink Discord from this SELTAVEX account?") != true)
            return;

        IsDiscordBusy = true;
        DiscordActionStatus = "Unlinking Discord...";
        try
        {
            await _api.UnlinkDiscordAsync();
            await LoadDiscordStateAsync();
            DiscordActionStatus = "Discord unlinked.";
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not unlink Discord");
            DiscordActionStatus = $"Could not unlink Discord: {ex.Message}";
        }
        finally
        {
            IsDiscordBusy = false;
        }
    }

    [RelayCommand]
    public async Task RefreshTelegramAsync()
    {
        if (IsTelegramBusy) return;
        IsTelegramBusy = true;
        try
        {
            var status = await _api.GetTelegramAlertsStatusAsync();
            // Both conditions must hold. For example, Available true with a blank JoinUrl gives
            // "Setup pending".
            TelegramAvailable = status.Available && !string.IsNullOrWhiteSpace(status.JoinUrl);
            TelegramJoinUrl = status.JoinUrl;
            TelegramStatus = TelegramAvailable ? "Available" : "Setup pending";
            TelegramMessage = status.Message;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not load Telegram alert connection");
            TelegramAvailable = false;
            TelegramJoinUrl = null;
            TelegramStatus = "Unavailable";
            TelegramMessage = "Telegram alert status is unavailable.";
        }
        finally
        {
            IsTelegramBusy = false;
        }
    }

    [ObservableProperty] private bool _isTelegramBusy;
    [ObservableProperty] private bool _telegramAvailable;
    [ObservableProperty] private string? _telegramJoinUrl;
    [ObservableProperty] private string _telegramStatus = "Loading";
    [ObservableProperty] private string _telegramMessage = "Checking Telegram alert availability...";
    [ObservableProperty]
    private string? _telegramActionStatus;

    partial void OnIsTelegramBusyChanged(bool value) => RaiseTelegramCommand();
    partial void OnTelegramAvailableChanged(bool value) => RaiseTelegramCommand();
    partial void OnTelegramJoinUrlChanged(string? value) => RaiseTelegramCommand();
    partial void OnTelegramActionStatusChanged(string? value) => OnPropertyChanged(nameof(HasTelegramActionStatus));

    /// <summary>
    /// The URL check is repeated here so the command stays disabled whenever no usable link exists.
    /// </summary>
    public bool CanJoinTelegram => TelegramAvailable && !IsTelegramBusy && !string.IsNullOrWhiteSpace(TelegramJoinUrl);
    public bool HasTelegramActionStatus => !string.IsNullOrWhiteSpace(TelegramActionStatus);
    private void RaiseTelegramCommand()
    {
        OnPropertyChanged(nameof(CanJoinTelegram));
        JoinTelegramCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanJoinTelegram))]
    private void JoinTelegram()
    {
        // Guards direct Execute calls that bypass CanExecute.
        if (string.IsNullOrWhiteSpace(TelegramJoinUrl)) return;
        try
        {
            _browser.Open(TelegramJoinUrl);
            TelegramActionStatus = "Telegram channel opened.";
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Could not open Telegram channel");
            TelegramActionStatus = $"Could not open Telegram channel: {ex.Message}";
        }
    }

    private async Task LoadDiscordStateAsync()
    {
        // Both requests start before anything is awaited, so they run in parallel. The later
        // awaits only read the finished results, and an exception from either one propagates to
        // the caller's catch.
        var linkTask = _api.GetDiscordLinkAsync();
        var accessTask = _api.GetDiscordAccessAsync();
        await Task.WhenAll(linkTask, accessTask);

        var link = await linkTask;
        var access = await accessTask;
        DiscordConnected = link.Linked;
        // Example: a blank global name with username "abc" gives "abc". When both are blank, a
        // linked account gets "Discord account" and an unlinked one gets null.
        DiscordDisplayName = FirstNonEmpty(
            link.DiscordGlobalName,
            link.DiscordUsername,
            link.Linked ? "Discord account" : null);
        DiscordStatus = link.Linked ? "Connected" : "Not connected";
        DiscordMessage = link.Linked
            ? $"{DiscordDisplayName} is linked. {access.Message}"
            : "Connect Discord securely to finish community access setup.";
        DiscordRoleSummary = access.MappedRoles.Count == 0
            ? "No Discord roles are currently included."
            : string.Join(", ", access.MappedRoles);
        DiscordEligible = access.Eligible;
        // A null LastSyncAt shows "Never". Otherwise the value is converted to local time and
        // formatted with "g", the current culture's short date and time.
        DiscordLastSyncText = access.LastSyncAt?.ToLocalTime().ToString("g") ?? "Never";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, or null if there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}

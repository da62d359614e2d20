/*
 * Backs the settings page with the account email, a busy flag and a status message, and turns
 * button clicks into events that the hosting view handles. The Back, About and Logout commands
 * only raise their events. The password-change command awaits the auth service and writes the
 * outcome to StatusMessage; on a failed result or an exception it also raises WarningRequested.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELTAVEX.ControlCenter.Services;
using Serilog;

namespace SELTAVEX.ControlCenter.ViewModels;

/// <summary>
/// Settings view-model. The page surfaces a "Change password" action that delegates
/// to the bound <see cref="IAuthService"/>, plus navigation back, to the About page
/// and a sign-out shortcut.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly ILogger _log = Log.ForContext<SettingsViewModel>();

    [ObservableProperty] private string? _accountEmail;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>Raised when the user clicks Back. Hosting window flips the UserControl visibility.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Raised when the user clicks the About action.</summary>
    public event EventHandler? AboutRequested;

    /// <summary>Raised when the user clicks Log out.</summary>
    public event EventHandler? LogoutRequested;

    /// <summary>Raised with a title and a message when a warning should be shown. Parent shows a modal.</summary>
    public event Action<string, string>? WarningRequested;

    public SettingsViewModel(IAuthService auth)
    {
        _auth = auth;
        // Current may be null, in which case the label falls back to "Signed in"; the email is
        // read only here and is not refreshed later.
        AccountEmail = auth.Current?.Email ?? "Signed in";
    }

    /// <summary>True when there is a status message to show.</summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// HasStatusMessage is computed, so without this notification bindings to it would not update
    /// when StatusMessage changes.
    /// </summary>
    partial void OnStatusMessageChanged(string? value) => OnPropertyChanged(nameof(HasStatusMessage));

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenAbout() => AboutRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Logout() => LogoutRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task ChangePassword()
    {
        IsBusy = true;
        // Clears any message left from an earlier attempt while the request runs.
        StatusMessage = null;
        try
        {
            var result = await _auth.RequestPasswordChangeLinkAsync();
            if (result.Success)
                StatusMessage = result.Message ?? "Password-change link sent. Check your email.";
            else
            {
                // The service's message is preferred; the same text goes to both the status line
                // and the warning.
                var text = result.Message ?? "Could not request a password-change link.";
                StatusMessage = text;
                WarningRequested?.Invoke("Password change", text);
            }
        }
        catch (Exception ex)
        {
            // A thrown request ends with the same fallback text as a failed result that has no
            // message.
            _log.Warning(ex, "Password change link request failed from settings");
            StatusMessage = "Could not request a password-change link.";
            WarningRequested?.Invoke("Password change", "Could not request a password-change link.");
        }
        finally
        {
            // Runs on every path, so the busy flag is cleared even after an exception.
            IsBusy = false;
        }
    }
}

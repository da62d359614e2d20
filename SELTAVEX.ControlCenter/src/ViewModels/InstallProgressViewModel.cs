/*
 * Holds the state of an install progress dialog. SetPhase shows the current step while work runs,
 * and Complete switches to the finished state with success or failure and whether to show the
 * restart notice. The closing text depends on the platform name. Close raises CloseRequested so
 * the view can close itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System;

namespace SELTAVEX.ControlCenter.ViewModels;

/// <summary>
/// Drives the install progress modal: a phase line while the work runs, then a clear
/// success / fail state.
/// </summary>
public partial class InstallProgressViewModel : ObservableObject
{
    /// <summary>
    /// Any platformName other than exactly "ATAS X" gets the NinjaTrader closing message.
    /// </summary>
    public InstallProgressViewModel(string productName, string platformName = "NinjaTrader 8",
        string dialogTitle = "Installing")
    {
        ProductName = productName;
        PlatformName = platformName;
        DialogTitle = dialogTitle;
    }

    /// <summary>"NinjaTrader 8" or "ATAS X" — selects the closing message so the right
    /// platform is named. Defaults to NT8.</summary>
    public string PlatformName { get; }

    /// <summary>The modal's own title ("Installing" by default).</summary>
    public string DialogTitle { get; }

    /// <summary>"Restart NinjaTrader 8 to finish…" — or, for ATAS X, its own closing
    /// instruction.</summary>
    public string RestartMessage =>
        PlatformName == "ATAS X"
            ? "Open ATAS X and add the indicator to a chart."
            : "Restart NinjaTrader 8 to finish. It recompiles bin\\Custom on startup and picks " +
              "up the new files.";

    [ObservableProperty] private string _productName;
    [ObservableProperty] private string _statusText = "Preparing…";
    [ObservableProperty] private bool _isRunning = true;
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _isSuccess;
    [ObservableProperty] private bool _restartRequired;

    public event Action? CloseRequested;
    [RelayCommand] private void Close() => CloseRequested?.Invoke();

    /// <summary>
    /// Leaves IsSuccess and RestartRequired as they were.
    /// </summary>
    public void SetPhase(string status)
    {
        StatusText = status;
        IsRunning = true;
        IsDone = false;
    }

    public void Complete(bool success, string status, bool restartRequired)
    {
        StatusText = status;
        IsSuccess = success;
        // The restart notice only applies on success; for example, Complete(false, "...", true)
        // gives RestartRequired false.
        RestartRequired = success && restartRequired;
        IsRunning = false;
        IsDone = true;
    }

    /// <summary>
    /// IsNotRunning is computed rather than stored, so bindings only see it change because this
    /// raises its notification whenever IsRunning changes.
    /// </summary>
    partial void OnIsRunningChanged(bool value) => OnPropertyChanged(nameof(IsNotRunning));
    public bool IsNotRunning => !IsRunning;
}

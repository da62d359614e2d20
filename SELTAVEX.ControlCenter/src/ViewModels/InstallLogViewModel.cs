/*
 * Loads install log entries from the reader, sorts them newest first, and shows in Entries only
 * those whose level matches the selected severity. Refresh rereads the source and then reapplies
 * the filter, while changing SelectedLevel only refilters the cached list without reading again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Services;

using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SELTAVEX.ControlCenter.ViewModels;

public partial class InstallLogViewModel : ObservableObject
{
    private readonly ILogReader _reader;
    public ObservableCollection<LogEntry> Entries { get; } = new();

    [ObservableProperty] private string _selectedLevel = "All";

    public InstallLogViewModel(ILogReader reader)
    {
        _reader = reader; 
        Refresh();
    }

    public event EventHandler? BackRequested;

    [RelayCommand] private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Cached, sorted copy of every entry from the last read. ApplyFilter rebuilds Entries from it.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<LogEntry> _all = System.Array.Empty<LogEntry>();

    [RelayCommand]
    private void Refresh()
    {
        _all = _reader.Read().OrderByDescending(e => e.Timestamp).ToList();
        ApplyFilter();
    }

    /// <summary>
    /// A null level falls back to "All", which shows every entry.
    /// </summary>
    [RelayCommand] private void SetFilter(string level) => SelectedLevel = level ?? "All";

    private void ApplyFilter()
    {
        Entries.Clear();
        // Maps the UI label to the level code stored on each entry; for example "Warn" keeps only
        // "WRN" entries. Any other label, including "All", gives null, so nothing is filtered out.
        var filter = SelectedLevel switch { "Info" => "INF", "Warn" => "WRN", "Error" => "ERR", _ => null };
        foreach (var e in _all)
            if (filter is null || e.Level == filter) Entries.Add(e);
    }

    /// <summary>
    /// The generated setter only calls this when the value actually changes, so picking the same
    /// level again does not refilter.
    /// </summary>
    partial void OnSelectedLevelChanged(string value) => ApplyFilter();
}

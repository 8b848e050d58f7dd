using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using QuabeTo.Engine.Profiles;
using QuabeTo.Engine.Settings;

namespace QuabeTo.UI.ViewModels;

/// <summary>
/// One row per optimization run, newest first. Runs are saved to the optimization log and the
/// saved ones are shown again at start.
/// </summary>
public sealed partial class NotificationsViewModel : ObservableObject
{
    private readonly List<OptimizationRunRecord> _history;

    public ObservableCollection<NotificationRun> Runs { get; } = [];

    [ObservableProperty] private bool _isFocusActive;
    [ObservableProperty] private string _activeProfileName = "";

    public NotificationsViewModel()
    {
        // Loaded first, so each save appends to the saved history instead of replacing it.
        _history = OptimizationLogService.Load();
        foreach (var record in _history.OrderByDescending(r => r.Timestamp))
            Runs.Add(ToRow(record));
    }

    /// <summary>Adds a row for the run and saves it; runs on the UI thread, whoever raises it.</summary>
    public void Add(OptimizationEvent evt)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var record = new OptimizationRunRecord(
                evt.Profile.ToString(),
                DateTime.Now,
                evt.ProcessesTrimmed,
                evt.StandbyPurged,
                evt.RamFreedMb,
                evt.IsAutoBoostTriggered);
            _history.Add(record);
            OptimizationLogService.Save(_history);
            Runs.Insert(0, ToRow(record));
        });
    }

    // Each run governs the priority of the same processes it trims, so that count is shown for both.
    private static NotificationRun ToRow(OptimizationRunRecord record) => new(
        record.Timestamp.ToString("HH:mm:ss"),
        record.Timestamp.ToString("MMM d"),
        record.ProcessesTrimmed,
        record.ProcessesTrimmed,
        record.StandbyPurged,
        record.RamFreedMb);
}

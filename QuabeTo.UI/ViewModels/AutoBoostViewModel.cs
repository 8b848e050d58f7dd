using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuabeTo.Engine.Process;
using QuabeTo.Engine.Settings;

namespace QuabeTo.UI.ViewModels;

/// <summary>
/// Edits the auto-boost switch and targets. The enabled targets (none while auto-boost is off) are
/// handed on at start and after every change.
/// </summary>
public sealed partial class AutoBoostViewModel : ObservableObject
{
    private readonly Action<IReadOnlySet<string>> _applyTargets;

    public ObservableCollection<AutoBoostTarget> Targets { get; } = [];
    public ObservableCollection<InstalledApp> InstalledApps { get; } = [];

    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private string _newTargetName = "";
    [ObservableProperty] private InstalledApp? _selectedApp;
    [ObservableProperty] private bool _isScanning;

    /// <summary>The process names being boosted now.</summary>
    public IReadOnlySet<string> ActiveTargets { get; private set; } = new HashSet<string>();

    /// <summary>
    /// The callback runs once from here, so it must be usable before construction finishes. The
    /// field is set directly so OnIsEnabledChanged does not fire, which means nothing is saved on
    /// load.
    /// </summary>
    public AutoBoostViewModel(Action<IReadOnlySet<string>> applyTargets)
    {
        _applyTargets = applyTargets;
        var settings = SettingsService.Load();
        _isEnabled = settings.AutoBoostEnabled;
        foreach (var target in settings.AutoBoostTargets)
            Targets.Add(target);
        ApplyTargets();
    }

    [RelayCommand]
    private async Task ScanInstalledAppsAsync()
    {
        IsScanning = true;
        // The scan walks the registry and every drive, so it stays off the UI thread.
        var apps = await Task.Run(InstalledAppScanner.GetApps);
        // The list is replaced only once the scan finishes, so the previous results stay shown
        // while it runs.
        InstalledApps.Clear();
        foreach (var app in apps)
            InstalledApps.Add(app);
        IsScanning = false;
    }

    [RelayCommand]
    private void AddSelectedApp()
    {
        if (SelectedApp is not { } app)
            return;
        AddTarget(new AutoBoostTarget
        {
            ProcessName = app.ProcessName,
            DisplayName = app.DisplayName,
            Source = app.Source,
            ExePath = app.ExePath,
        });
    }

    [RelayCommand]
    private void AddTypedTarget()
    {
        // "C:\Games\game.exe" and "game" both name the process game.
        var name = ActivityTracker.ToProcessName(NewTargetName);
        if (string.IsNullOrWhiteSpace(name))
            return;
        AddTarget(new AutoBoostTarget { ProcessName = name, DisplayName = name });
        NewTargetName = "";
    }

    [RelayCommand]
    private void RemoveTarget(AutoBoostTarget? target)
    {
        // Settings are saved only when an item was actually removed.
        if (target is not null && Targets.Remove(target))
            Save();
    }

    partial void OnIsEnabledChanged(bool value) => Save();

    private void AddTarget(AutoBoostTarget target)
    {
        // A name differing only in case counts as a duplicate and is dropped without saving, the
        // same rule the active set's comparer uses.
        if (Targets.Any(t => t.ProcessName.Equals(target.ProcessName, StringComparison.OrdinalIgnoreCase)))
            return;
        Targets.Add(target);
        Save();
    }

    private void Save()
    {
        // Settings are loaded fresh so only the two auto-boost fields change on top of whatever is
        // stored now.
        var settings = SettingsService.Load();
        settings.AutoBoostEnabled = IsEnabled;
        settings.AutoBoostTargets = Targets.ToList();
        SettingsService.Save(settings);
        ApplyTargets();
    }

    private void ApplyTargets()
    {
        // A new set is built on every call, so a set already handed on is never modified.
        ActiveTargets = new HashSet<string>(
            IsEnabled ? Targets.Where(t => t.Enabled).Select(t => t.ProcessName) : [],
            StringComparer.OrdinalIgnoreCase);
        _applyTargets(ActiveTargets);
    }
}

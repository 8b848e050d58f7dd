/*
 * Root view model. It loads persisted settings, builds the system monitor and process snapshot
 * service from them, and creates the child view models that share those services. Its constructor
 * wires events across engine, settings and child view models, so changes made in one place reach
 * the others, and it marshals engine callbacks to the WPF dispatcher. The monitor's sampling
 * interval is recomputed from the base setting whenever window state, expert mode or the base
 * interval changes. Dispose unhooks metrics and releases the services it created.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using QuabeTo.Engine.Config;
using QuabeTo.Engine.Memory;
using QuabeTo.Engine.Monitoring;
using QuabeTo.Engine.Process;
using QuabeTo.Engine.Profiles;
using QuabeTo.Engine.Settings;

namespace QuabeTo.UI.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly ProfileManager _profileManager;
    private readonly SystemMonitor  _monitor;
    private readonly ProcessSnapshotService _processService;
    private bool _disposed;

    private int  _baseGraphIntervalMs;
    private bool _samplingWindowMinimized;
    private bool _samplingPerformanceFocused;
    private bool _samplingWindowActive = true;

    [ObservableProperty]
    private bool _isExpertMode;

    public event EventHandler<bool>? ExpertModeChanged;

    public DashboardViewModel        Dashboard    { get; }
    public HushListViewModel         HushList     { get; }
    public SettingsViewModel         Settings     { get; }
    public NotificationsViewModel    Notifications { get; }
    public LeakSentinelViewModel     LeakSentinel { get; }
    public AutoBoostViewModel?       AutoBoost    { get; set; }

    [ObservableProperty]
    private string _statusText = "Ready";

    public MainViewModel(
        ProfileManager profileManager,
        IReadOnlySet<string> squelchList,
        LeakSentinel leakSentinel)
    {
        _profileManager = profileManager;

        var loaded = SettingsService.Load();
        // An expert build forces the stored flag on and saves it, so settings on disk agree with
        // the build.
        if (AppFlavor.IsExpert && !loaded.IsExpertMode)
        {
            loaded.IsExpertMode = true;
            SettingsService.Save(loaded);
        }

        // The base interval used by adaptive sampling, and the monitor's first one, is kept
        // within 50–5000 ms.
        _baseGraphIntervalMs = Math.Clamp(loaded.GraphUpdateIntervalMs, 50, 5000);
        _monitor = new SystemMonitor(
            TimeSpan.FromMilliseconds(_baseGraphIntervalMs),
            loaded.LightweightStartupEnabled,
            TimeSpan.FromSeconds(loaded.LightweightStartupDelaySeconds));
        _processService = new ProcessSnapshotService(TimeSpan.FromSeconds(2));
        // Setting the field directly skips OnIsExpertModeChanged, so construction neither saves
        // settings nor changes sampling.
        _isExpertMode = AppFlavor.IsExpert || (AppFlavor.SupportsExpertMode && loaded.IsExpertMode);

        Dashboard     = new DashboardViewModel(_profileManager, _monitor);
        HushList      = new HushListViewModel(squelchList, _monitor);
        Settings      = new SettingsViewModel(_profileManager);
        Notifications = new NotificationsViewModel();
        LeakSentinel  = new LeakSentinelViewModel(leakSentinel);
        Dashboard.SetExpertMode(_isExpertMode);
        _processService.SetLists(
            ConfigLoader.LoadGuardedList(Path.Combine(AppContext.BaseDirectory, "Config", "GuardedList.md")),
            squelchList);
        // Only enabled targets are passed; a missing list becomes empty.
        var initialTargets = loaded.AutoBoostTargets?.Where(t => t.Enabled).Select(t => t.ProcessName) ?? [];
        _processService.SetBoostTargets(initialTargets);

        _processService.SnapshotReady += (_, _) => { };

        // Forward optimization events → notifications
        _profileManager.OptimizationCompleted += (_, evt) => Notifications.Add(evt);
        _profileManager.AutoBoostEscalationChanged += (_, active) => Notifications.IsFocusActive = active;
        _profileManager.ProfileChanged += (_, mode) =>
        {
            // Application.Current may be null, in which case the profile change is dropped rather
            // than applied off the UI thread.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Dashboard.SyncProfileFromEngine((int)mode);
            });
        };

        // Forward metrics → profile manager + status bar
        _monitor.MetricsUpdated += OnMetrics;
        leakSentinel.SensitivityChanged += (_, _) => LeakSentinel.RefreshProfileDescription();
        Settings.GaugeStyleChanged += (_, style) => Dashboard.ApplyGaugeStyle(style);
        Settings.GraphUpdateIntervalChanged += (_, ms) =>
        {
            // Same 50–5000 ms clamp as at startup; adaptive sampling then derives the real
            // interval from it.
            _baseGraphIntervalMs = Math.Clamp(ms, 50, 5000);
            ApplyAdaptiveSampling();
        };
        Settings.StartupMonitoringOptionsChanged += (_, options) =>
            _monitor.UpdateStartupDeferral(options.Enabled, TimeSpan.FromSeconds(options.DelaySeconds));

        // Captured by both toggle handlers below. When one side writes the other's flag and that
        // write raises its own change event back, the flag makes the echoed handler return at once
        // instead of bouncing between settings and the leak view model.
        bool syncingLeakToggle = false;
        Settings.LeakSentinelEnabledChanged += (_, enabled) =>
        {
            if (syncingLeakToggle) return;
            syncingLeakToggle = true;
            leakSentinel.Enabled = enabled;
            LeakSentinel.IsEnabled = enabled;
            syncingLeakToggle = false;
        };
        Settings.LeakSentinelPresetsChanged += (_, _) =>
        {
            leakSentinel.ReloadPresets();
            LeakSentinel.RefreshProfileDescription();
        };

        LeakSentinel.IsEnabledChanged += (_, enabled) =>
        {
            if (syncingLeakToggle) return;
            syncingLeakToggle = true;
            Settings.LeakSentinelEnabled = enabled;
            syncingLeakToggle = false;
        };

        // Multicast handlers run in subscription order, and the leak view model subscribed in its
        // constructor with a blocking Dispatcher.Invoke, so by the time this queued callback runs
        // its percentages have already been updated.
        leakSentinel.KernelPressureDetected += (_, e) =>
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Dashboard.KernelOverheadMb = e.KernelOverheadMb;
                Dashboard.KernelOverheadPercent = LeakSentinel.KernelOverheadPercent;
                Dashboard.LeakThresholdPercent = LeakSentinel.LeakThresholdPercent;
            });
        };
    }

    public void UpdateSamplingContext(bool windowActive, bool windowMinimized, bool performanceFocused)
    {
        _samplingWindowActive = windowActive;
        _samplingWindowMinimized = windowMinimized;
        _samplingPerformanceFocused = performanceFocused;
        ApplyAdaptiveSampling();
    }

    public void SetProcessBoostTargets(IEnumerable<string> processNames)
        => _processService.SetBoostTargets(processNames);

    /// <summary>
    /// With a 1000 ms base: focused active expert window gives 500 (never below 250), minimized
    /// gives 3000 (capped at 8000), inactive gives 2000 (capped at 5000). Minimized is tested
    /// before inactive, so a minimized, inactive window uses the threefold value.
    /// </summary>
    private void ApplyAdaptiveSampling()
    {
        var targetMs = _baseGraphIntervalMs;
        if (IsExpertMode && _samplingPerformanceFocused && _samplingWindowActive && !_samplingWindowMinimized)
        {
            targetMs = Math.Max(250, _baseGraphIntervalMs / 2);
        }
        else if (_samplingWindowMinimized)
        {
            targetMs = Math.Min(8000, _baseGraphIntervalMs * 3);
        }
        else if (!_samplingWindowActive)
        {
            targetMs = Math.Min(5000, _baseGraphIntervalMs * 2);
        }

        _monitor.ChangeInterval(TimeSpan.FromMilliseconds(targetMs));
    }

    private void OnMetrics(object? _, SystemMetrics m)
    {
        // The profile manager is fed on the monitor's calling thread; only the status text is
        // marshalled.
        _profileManager.OnMetricsUpdated(m);
        // The profile name is read before dispatch so the queued update shows the state at the
        // time of this sample.
        var profileName = _profileManager.IsOptimizationEnabled
            ? _profileManager.ActiveProfile.ToString()
            : "No Profile Running";
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        dispatcher.BeginInvoke(() =>
        {
            StatusText = $"RAM {m.RamPercent:F0}%  ·  CPU {m.CpuPercent:F0}%  ·  Profile: {profileName}";
            Notifications.ActiveProfileName = _profileManager.IsOptimizationEnabled
                ? profileName
                : "";
        });
    }

    public void Dispose()
    {
        // Repeated calls return early; the handler is detached before the monitor is disposed.
        if (_disposed) return;
        _disposed = true;
        _monitor.MetricsUpdated -= OnMetrics;
        _monitor.Dispose();
        _processService.Dispose();
        Dashboard.Dispose();
    }

    partial void OnIsExpertModeChanged(bool value)
    {
        // Rejecting the value sets it back to false, which re-enters this hook with false and runs
        // the save, dashboard update and event for false before this call returns.
        if (!AppFlavor.SupportsExpertMode && value)
        {
            IsExpertMode = false;
            return;
        }

        // Reloads settings from disk and changes only the expert flag, so other saved values stay
        // as stored.
        var settings = SettingsService.Load();
        settings.IsExpertMode = value;
        SettingsService.Save(settings);
        Dashboard.SetExpertMode(value);
        ExpertModeChanged?.Invoke(this, value);
        ApplyAdaptiveSampling();
    }
}

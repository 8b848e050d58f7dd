/*
 * Backs the dashboard: readings from the monitor's MetricsUpdated event are moved onto the UI
 * thread, shown as RAM and CPU figures, turned into a 0–100 health score with a band and advice,
 * and recorded for hourly and daily trend text. Profile selection and the optimization on/off
 * switch are passed to ProfileManager and saved through SettingsService. The optimize command runs
 * the selected profile on a worker thread, guarded by a semaphore and the running flag. The
 * constructor subscribes to two engine events and Dispose removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuabeTo.Engine.Monitoring;
using QuabeTo.Engine.Profiles;
using QuabeTo.Engine.Settings;

namespace QuabeTo.UI.ViewModels;

public sealed partial class DashboardViewModel : ObservableObject, IDisposable
{
    private readonly ProfileManager _profileManager;
    private readonly SystemMonitor  _monitor;
    private bool _disposed;

    // Basic  = Passive + Balanced (0–1)
    // Expert = Passive + Balanced + Aggressive (0–2)
    private static readonly int MaxProfileForEdition = AppFlavor.IsBasic ? 1 : 2;

    /// <summary>
    /// Indexed by the clamped profile number, so its three entries cover every value
    /// MaxProfileForEdition allows.
    /// </summary>
    private static readonly string[] ProfileDescriptions =
    [
        "Monitors only. No changes are made to your processes — safe for everyday use.",
        "Deprioritises background apps when RAM or CPU pressure is detected.",
        "Trims working sets, purges standby memory, and lowers background I/O priority for maximum headroom.",
    ];

    [ObservableProperty] private double _ramPercent;
    [ObservableProperty] private double _cpuPercent;
    /// <summary>
    /// -1 means no "before optimization" snapshot exists. OnOptimizationCompleted tests for a
    /// negative value, and disabling optimization puts both values back to -1.
    /// </summary>
    [ObservableProperty] private double _ramPercentBeforeOpt  = -1;
    [ObservableProperty] private double _cpuPercentBeforeOpt  = -1;
    [ObservableProperty] private int    _selectedProfile      = 0;
    [ObservableProperty] private string _lastRunText          = "No optimization run yet";
    [ObservableProperty] private string _ramSubText           = "";
    [ObservableProperty] private string _cpuSubText           = "";
    [ObservableProperty] private string _profileDescription   = ProfileDescriptions[0];
    [ObservableProperty] private int    _healthScore          = 100;
    [ObservableProperty] private string _healthBand           = "Good";
    [ObservableProperty] private string _healthRecommendation = "System is stable. No action needed.";
    [ObservableProperty] private string _healthFactors        = "CPU and RAM are within expected range.";
    [ObservableProperty] private string _healthAccuracyText   = "Run Leak Sentinel or Diagnostics to get a more accurate Score.";
    [ObservableProperty] private string _trendHealthText      = "Health 1h/24h: collecting baseline";
    [ObservableProperty] private string _trendCpuText         = "CPU 1h/24h: collecting baseline";
    [ObservableProperty] private string _trendRamText         = "RAM 1h/24h: collecting baseline";
    [ObservableProperty] private string _trendDirectionText   = "Trend direction: stable";
    [ObservableProperty] private string _trendRecommendationText = "Keep monitoring for at least 1 hour to establish historical context.";
    [ObservableProperty] private bool   _isOptimizationEnabled = true;
    [ObservableProperty] private bool   _isOptimizationRunning;
    [ObservableProperty] private int    _gaugeStyle            = 0;
    [ObservableProperty] private bool   _useCircleGauges       = true;

    // Exposed leak-accuracy inputs to fuse into HealthScore.
    // Defaults of 0 keep Basic/passive behavior unchanged when Expert Mode is off.
    [ObservableProperty] private double _kernelOverheadPercent;
    [ObservableProperty] private double _leakThresholdPercent;
    [ObservableProperty] private double _kernelOverheadMb;

    /// <summary>
    /// A plain field rather than an observable property, so only SetExpertMode changes it, and that
    /// call also rescores.
    /// </summary>
    private bool _isExpertMode;

    // Scaled kernel overhead percent used to drive the bar arc and colour.
    [ObservableProperty] private double _kernelOverheadScaledPercent;

    /// <summary>
    /// MinValue makes the first UpdateHistoricalTrends call pass the 20-second check and build the
    /// summary at once.
    /// </summary>
    private DateTime _lastTrendRefreshUtc = DateTime.MinValue;

    /// <summary>
    /// Recomputes <see cref="KernelOverheadScaledPercent"/> whenever either input changes.
    /// Clamps to [0, 100] so the gauge arc never overflows.
    /// </summary>
    private void RecalcScaledPercent()
    {
        // The reference is at least 1.25 times the overhead, so a positive overhead scales to at
        // most 80. Overhead 4 with threshold 5 gives max(5, 10) = 10, which is 40%. Overhead 12
        // with threshold 5 gives max(15, 10) = 15, which is 80%.
        var thresholdRef = Math.Max(KernelOverheadPercent * 1.25, LeakThresholdPercent * 2.0);
        // When both inputs are 0 the reference is 0, and the result is 0 with no division.
        KernelOverheadScaledPercent = thresholdRef > 0
            ? Math.Clamp(KernelOverheadPercent / thresholdRef * 100.0, 0, 100)
            : 0;
    }

    private void RecalculateHealthScore()
    {
        // Holds penalty points, which are subtracted from 100 at the end.
        var score = 0.0;
        var factors = new List<string>();

        if (CpuPercent > 70)
        {
            // Only the part above 70% counts. CPU at 90% adds 20 × 0.7 = 14 points.
            score += (CpuPercent - 70) * 0.7;
            factors.Add($"CPU pressure ({CpuPercent:F0}%)");
        }

        if (RamPercent > 75)
        {
            score += (RamPercent - 75) * 0.9;
            factors.Add($"RAM pressure ({RamPercent:F0}%)");
        }

        // Leak input counts only in Expert Mode and only with a positive threshold, which also
        // keeps the division from being by zero.
        var hasLeakAccuracyInputs = _isExpertMode && LeakThresholdPercent > 0;
        var leakPressure = hasLeakAccuracyInputs
            ? (KernelOverheadPercent / LeakThresholdPercent * 100.0)
            : 0;
        if (hasLeakAccuracyInputs && leakPressure > 50)
        {
            // A leak pressure of 80% adds (80 − 50) × 0.5 = 15 points.
            score += (leakPressure - 50) * 0.5;
            factors.Add($"Leak pressure ({leakPressure:F0}% of threshold)");
        }

        if (RamPercent > 90)
            score += 8;

        // With CPU 90 and RAM 95 the penalty is 14 + 18 + 8 = 40, giving a score of 60. That is
        // the "Watch" band, and since RAM ≥ CPU the memory advice is chosen.
        var finalScore = (int)Math.Round(Math.Clamp(100 - score, 0, 100));
        HealthScore = finalScore;

        if (finalScore >= 80)
        {
            HealthBand               = "Good";
            HealthRecommendation     = "System is stable. No action needed.";
        }
        else if (finalScore >= 60)
        {
            HealthBand               = "Watch";
            HealthRecommendation     = RamPercent >= CpuPercent
                ? "Consider running Balanced Optimize to reduce memory pressure."
                : "Monitor foreground load or switch to Passive profile if not gaming.";
        }
        else
        {
            HealthBand               = "High Risk";
            // The leak advice needs pressure above 70, and that can only happen when the leak
            // inputs are active.
            HealthRecommendation     = hasLeakAccuracyInputs && leakPressure > 70
                ? "Run Leak Sentinel or Diagnostics to investigate sustained kernel/leak pressure."
                : "Run Optimize Now and close heavy background tasks.";
        }

        HealthFactors = factors.Count > 0
            ? string.Join("  |  ", factors)
            : "CPU and RAM are within expected range.";

        // The hint to run leak tools is hidden in Expert Mode.
        HealthAccuracyText = _isExpertMode
            ? string.Empty
            : "Run Leak Sentinel or Diagnostics to get a more accurate Score.";
    }

    /// <summary>
    /// Called from OnMetrics after both percentages have been set, so the HealthScore recorded here
    /// already reflects the new sample.
    /// </summary>
    private void UpdateHistoricalTrends()
    {
        var nowUtc = DateTime.UtcNow;

        // Persist each monitor sample so long-running app sessions contribute to baselines.
        HistoricalTrendService.RecordSnapshot(CpuPercent, RamPercent, HealthScore, nowUtc);

        // Trend summary recalculation is intentionally throttled (every 20s) to avoid excess IO.
        if (nowUtc - _lastTrendRefreshUtc < TimeSpan.FromSeconds(20))
            return;

        _lastTrendRefreshUtc = nowUtc;

        var trends = HistoricalTrendService.GetSummary(nowUtc);

        // With no samples in the past hour, the placeholder texts are restored and no direction is
        // worked out.
        if (trends.Samples1h <= 0)
        {
            TrendHealthText = "Health 1h/24h: collecting baseline";
            TrendCpuText = "CPU 1h/24h: collecting baseline";
            TrendRamText = "RAM 1h/24h: collecting baseline";
            TrendDirectionText = "Trend direction: stable";
            TrendRecommendationText = "Keep PPO running for at least 1 hour to unlock historical recommendations.";
            return;
        }

        TrendHealthText = $"Health 1h/24h: {trends.AvgHealth1h:F0} / {trends.AvgHealth24h:F0}";
        TrendCpuText    = $"CPU 1h/24h: {trends.AvgCpu1h:F0}% / {trends.AvgCpu24h:F0}%";
        TrendRamText    = $"RAM 1h/24h: {trends.AvgRam1h:F0}% / {trends.AvgRam24h:F0}%";

        // A change of +3 or more against the previous hour counts as improving and −3 or less as
        // degrading. Anything in between is stable, and then the advice depends on whether the
        // 1-hour RAM average is above 80%.
        if (trends.HealthDeltaVsPreviousHour >= 3)
        {
            TrendDirectionText = "Trend direction: improving";
            TrendRecommendationText = "Recent pressure is easing. Current profile is working well.";
            return;
        }

        if (trends.HealthDeltaVsPreviousHour <= -3)
        {
            TrendDirectionText = "Trend direction: degrading";
            TrendRecommendationText = "Health is trending down. Run Optimize Now and review heavy background tasks.";
            return;
        }

        TrendDirectionText = "Trend direction: stable";
        TrendRecommendationText = trends.AvgRam1h > 80
            ? "Memory pressure is sustained. Balanced or Aggressive optimization may help."
            : "System trend is stable. No immediate intervention needed.";
    }

    public DashboardViewModel(ProfileManager profileManager, SystemMonitor monitor)
    {
        _profileManager = profileManager;
        _monitor        = monitor;

        // Removed again in Dispose. Without that, the monitor would keep this instance alive and
        // keep calling it.
        _monitor.MetricsUpdated += OnMetrics;

        CpuSubText = $"{Environment.ProcessorCount} logical processors";

        _profileManager.OptimizationCompleted += OnOptimizationCompleted;

        var settings = SettingsService.Load();
        // Backing fields are written directly, so the generated change handlers do not run here.
        // Loading therefore does not save settings again or call SetOptimizationEnabled.
        _isOptimizationEnabled = settings.OptimizationProfileEnabled;
        _gaugeStyle            = settings.GaugeStyle;
        _useCircleGauges       = _gaugeStyle == 0;
        // A saved profile above the edition limit is lowered. For example, a Basic build with
        // saved profile 2 selects 1.
        _selectedProfile       = Math.Clamp((int)profileManager.ActiveProfile, 0, MaxProfileForEdition);
        _profileDescription    = ProfileDescriptions[_selectedProfile];

        // Ensure the engine's _activeProfile matches the clamped _selectedProfile so the
        // first "Optimize Now" click runs the correct profile, not whatever was persisted last.
        if ((int)profileManager.ActiveProfile != _selectedProfile)
            _profileManager.SwitchProfile((ProfileMode)_selectedProfile);

        var logs = OptimizationLogService.Load();
        if (logs.Count > 0)
        {
            // The newest entry is found by Timestamp. The list is known to be non-empty, so MaxBy
            // returns a value.
            var last = logs.MaxBy(r => r.Timestamp)!;
            _lastRunText = $"Last run: {last.Timestamp:MMM d · HH:mm:ss}";
        }

        // When optimization is disabled, this text replaces any last-run time.
        if (!_isOptimizationEnabled)
            _lastRunText = "No profile running";
    }

    public void SyncProfileFromEngine(int profile)
    {
        profile = Math.Clamp(profile, 0, MaxProfileForEdition);

        if (SelectedProfile == profile)
            return;

        // Fields are written and change notifications are raised by hand, so
        // OnSelectedProfileChanged does not run. The value therefore is not sent back to the
        // engine or saved.
        _selectedProfile = profile;
        _profileDescription = ProfileDescriptions[profile];

        OnPropertyChanged(nameof(SelectedProfile));
        OnPropertyChanged(nameof(ProfileDescription));
    }

    private readonly SemaphoreSlim _optimizationGate = new(1, 1);

    private bool CanOptimizeNow() => !IsOptimizationRunning;

    [RelayCommand(CanExecute = nameof(CanOptimizeNow))]
    private async Task OptimizeNowAsync()
    {
        // A zero timeout returns false at once while another run holds the gate, so an overlapping
        // call is dropped rather than queued.
        if (!await _optimizationGate.WaitAsync(0))
            return;

        try
        {
            // Setting this flag disables the command through OnIsOptimizationRunningChanged.
            IsOptimizationRunning = true;
            // Switching this on runs its change handler, which enables the engine and saves the
            // setting before the profile runs.
            if (!IsOptimizationEnabled)
                IsOptimizationEnabled = true;

            RamPercentBeforeOpt = RamPercent;
            CpuPercentBeforeOpt = CpuPercent;
            var selectedProfile = (ProfileMode)SelectedProfile;
            // The profile runs on the thread pool, so the UI thread stays free. Any exception
            // still reaches the caller after the finally block.
            await Task.Run(() => _profileManager.SetProfile(selectedProfile));
        }
        finally
        {
            // Runs on success and on failure, so the command becomes usable again and the gate is
            // released.
            IsOptimizationRunning = false;
            _optimizationGate.Release();
        }
    }

    [RelayCommand]
    private void ResetOptimizationProfile()
    {
        // The change handler tells the engine, saves the setting and clears the last-run text and
        // snapshots.
        IsOptimizationEnabled = false;
    }

    public void ApplyGaugeStyle(int style)
    {
        // Style 0 selects circle gauges and any other value turns them off. Nothing is saved here.
        GaugeStyle             = style;
        UseCircleGauges        = style == 0;
    }

    /// <summary>
    /// Recalculates health score after Expert Mode is persisted.
    /// </summary>
    public void SetExpertMode(bool isExpertMode)
    {
        _isExpertMode = isExpertMode;
        RecalculateHealthScore();
    }

    private void OnMetrics(object? sender, SystemMetrics m)
    {
        // Invoke runs the updates on the UI thread and blocks the raising thread until they
        // finish. Each percentage setter rescores health, so the score is calculated twice per
        // sample.
        Application.Current.Dispatcher.Invoke(() =>
        {
            RamPercent  = m.RamPercent;
            CpuPercent  = m.CpuPercent;
            RamSubText  = $"{m.RamUsedGb:F1} GB used  ·  {m.RamTotalGb:F1} GB total  ·  {(100 - m.RamPercent):F0}% free";
            UpdateHistoricalTrends();
        });
    }

    private void OnOptimizationCompleted(object? sender, OptimizationEvent evt)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Shows the local completion time rather than a time taken from the event.
            LastRunText = $"Last run: {DateTime.Now:MMM d · HH:mm:ss}";

            // When no snapshot exists yet, the current readings become the baseline.
            if (RamPercentBeforeOpt < 0)
            {
                RamPercentBeforeOpt = RamPercent;
                CpuPercentBeforeOpt = CpuPercent;
            }
        });
    }

    partial void OnRamPercentChanged(double value) => RecalculateHealthScore();
    partial void OnCpuPercentChanged(double value) => RecalculateHealthScore();

    partial void OnSelectedProfileChanged(int value)
    {
        // An out-of-range value is replaced by its clamped value. Setting it runs this handler
        // again with the allowed value, which then switches the profile. For example, Basic given
        // 2 becomes 1.
        var clamped = Math.Clamp(value, 0, MaxProfileForEdition);
        if (clamped != value)
        {
            SelectedProfile = clamped;
            return;
        }

        _profileManager.SwitchProfile((ProfileMode)clamped);
        ProfileDescription = ProfileDescriptions[clamped];

        // Persist the user's last-used profile
        var current = SettingsService.Load();
        if (current.RememberLastProfile)
        {
            current.ActiveProfile = clamped;
            SettingsService.Save(current);
        }
    }

    partial void OnIsOptimizationEnabledChanged(bool value)
    {
        // Sent to the engine first, then saved.
        _profileManager.SetOptimizationEnabled(value);

        // Persist so tray icon reflects the correct state on next launch
        var s = SettingsService.Load();
        s.OptimizationProfileEnabled = value;
        SettingsService.Save(s);

        // Turning optimization off clears the last-run text and resets both snapshots to the -1
        // sentinel.
        if (!value)
        {
            LastRunText         = "No profile running";
            RamPercentBeforeOpt = -1;
            CpuPercentBeforeOpt = -1;
        }

        OptimizeNowCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsOptimizationRunningChanged(bool value) =>
        OptimizeNowCommand.NotifyCanExecuteChanged();

    // Recalculate score when either leak-accuracy input changes.
    partial void OnKernelOverheadPercentChanged(double value)
    {
        // The scaled gauge value is updated before the health score is recalculated.
        RecalcScaledPercent();
        RecalculateHealthScore();
    }

    partial void OnLeakThresholdPercentChanged(double value)
    {
        RecalcScaledPercent();
        RecalculateHealthScore();
    }

    public void Dispose()
    {
        // Safe to call more than once. Unsubscribing happens before the gate is disposed.
        if (_disposed)
            return;

        _disposed = true;
        _monitor.MetricsUpdated -= OnMetrics;
        _profileManager.OptimizationCompleted -= OnOptimizationCompleted;
        _optimizationGate.Dispose();
    }
}

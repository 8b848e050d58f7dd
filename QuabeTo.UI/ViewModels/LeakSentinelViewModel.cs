/*
 * Presents the leak-monitoring engine to the UI. It mirrors the engine's enabled flag and tuning
 * values as bindable properties and turns its leak, kernel-pressure and pool-tag events into rows
 * of one observable list. Event handlers run on the WPF dispatcher, so the list and bound
 * properties only change on the UI thread. Commands let the user dismiss rows, clear the list,
 * kill a flagged process or start a scan at once.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuabeTo.Engine.Memory;
using QuabeTo.Engine.Profiles;

namespace QuabeTo.UI.ViewModels;

public sealed partial class LeakSentinelViewModel : ObservableObject
{
    /// <summary>
    /// Supplies every derived value and raises all three events handled below; the view model only
    /// reads it and forwards toggles, sensitivity and scan requests.
    /// </summary>
    private readonly LeakSentinel _sentinel;

    /// <summary>
    /// Holds process leaks and pool-tag leaks together; pool-tag rows use a "PoolTag:" name and PID
    /// 0.
    /// </summary>
    public ObservableCollection<LeakEntry> SuspectedLeaks { get; } = [];

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private string _profileDescription = "";

    [ObservableProperty]
    private bool _isKernelPressure;

    [ObservableProperty]
    private double _kernelOverheadMb;

    [ObservableProperty]
    private string _kernelPressureText = "";

    [ObservableProperty]
    private double _kernelOverheadPercent;

    [ObservableProperty]
    private double _leakThresholdPercent;

    [ObservableProperty]
    private string _lastScanText = "";

    private readonly double _totalRamMb;

    public event EventHandler<bool>? IsEnabledChanged;

    public LeakSentinelViewModel(LeakSentinel sentinel)
    {
        _sentinel = sentinel;
        // Assigning backing fields rather than the generated properties keeps OnIsEnabledChanged
        // from firing, and from writing back to the engine, during construction.
        _isEnabled = sentinel.Enabled;
        _profileDescription = sentinel.GetProfileDescription();
        _totalRamMb = sentinel.GetTotalPhysicalRamMb();
        // Converts the engine's MB threshold into a share of physical RAM, e.g. 2048 MB of 16384
        // MB gives 12.5.
        _leakThresholdPercent = sentinel.GetCurrentThresholdMb() / _totalRamMb * 100.0;

        sentinel.LeakDetected += OnLeakDetected;
        sentinel.KernelPressureDetected += OnKernelPressure;
        sentinel.PoolTagLeakDetected += OnPoolTagLeak;
    }

    /// <summary>
    /// The toolkit calls this only when the value really changes; the event lets the owner mirror
    /// the toggle into settings.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        _sentinel.Enabled = value;
        IsEnabledChanged?.Invoke(this, value);
    }

    public void SetSensitivity(LeakSensitivity level)
    {
        _sentinel.SetSensitivity(level);
        RefreshProfileDescription();
    }

    /// <summary>
    /// The computed properties read the engine directly and have no backing field, so change
    /// notifications are raised here by hand after the profile changes.
    /// </summary>
    public void RefreshProfileDescription()
    {
        ProfileDescription = _sentinel.GetProfileDescription();
        LeakThresholdPercent = _sentinel.GetCurrentThresholdMb() / _totalRamMb * 100.0;
        OnPropertyChanged(nameof(ScanIntervalSec));
        OnPropertyChanged(nameof(GrowthThresholdMb));
        OnPropertyChanged(nameof(ObservationWindowSec));
        OnPropertyChanged(nameof(MaxStrikes));
    }

    public int ScanIntervalSec => _sentinel.CurrentIntervalSec;
    public int GrowthThresholdMb => _sentinel.CurrentGrowthMb;
    public int ObservationWindowSec => _sentinel.CurrentWindowSec;
    public int MaxStrikes => _sentinel.CurrentMaxStrikes;
    public int ActiveSensitivity => (int)_sentinel.ActiveSensitivity;

    [RelayCommand]
    private void Dismiss(LeakEntry? entry)
    {
        if (entry is not null)
            SuspectedLeaks.Remove(entry);
    }

    [RelayCommand]
    private void ForceKill(LeakEntry? entry)
    {
        // Any failure to find or kill the process is caught; the row stays listed with IsKilled
        // left unchanged and only its action text updated.
        if (entry is null) return;
        try
        {
            using var proc = Process.GetProcessById(entry.Pid);
            proc.Kill();
            entry.ActionTaken = "Force-killed by user";
            entry.IsKilled = true;
        }
        catch
        {
            entry.ActionTaken = "Kill failed — process may have exited";
        }
    }

    [RelayCommand]
    private void ClearAll() => SuspectedLeaks.Clear();

    [RelayCommand]
    private void DetectLeaks()
    {
        _sentinel.ScanNow();
        LastScanText = $"Last scan: {DateTime.Now:MMM dd · HH:mm:ss}";
    }

    private void OnLeakDetected(object? sender, LeakDetectedEventArgs e)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A row matches only when both the name (ignoring case) and the PID match, so a
            // restarted process with a new PID gets its own row.
            var existing = SuspectedLeaks.FirstOrDefault(l =>
                l.ProcessName.Equals(e.ProcessName, StringComparison.OrdinalIgnoreCase)
                && l.Pid == e.Pid);

            var growthMb = e.GrowthBytes / (1024.0 * 1024.0);

            if (existing is not null)
            {
                // Growth keeps the largest value seen: an earlier 200 MB stays when a later event
                // reports 150 MB; the other fields take the latest event's values and DetectedAt
                // keeps the first sighting.
                if (growthMb > existing.GrowthMb)
                    existing.GrowthMb = growthMb;
                existing.StrikeCount = e.StrikeCount;
                existing.ActionTaken = e.ActionTaken;
                existing.Verdict = e.Verdict.ToString();
                existing.IsKilled = e.WasKilled;
                existing.MemoryLimitBytes = e.MemoryLimitBytes;
                return;
            }

            SuspectedLeaks.Add(new LeakEntry
            {
                ProcessName = e.ProcessName,
                Pid = e.Pid,
                Verdict = e.Verdict.ToString(),
                GrowthMb = growthMb,
                StrikeCount = e.StrikeCount,
                ActionTaken = e.ActionTaken,
                DetectedAt = DateTimeOffset.UtcNow,
                IsKilled = e.WasKilled,
                MemoryLimitBytes = e.MemoryLimitBytes,
            });
        });
    }

    private void OnKernelPressure(object? sender, KernelPressureEventArgs e)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            IsKernelPressure = e.IsRising;
            KernelOverheadMb = e.KernelOverheadMb;
            // Guards against zero total RAM; otherwise 1024 MB of 16384 MB overhead gives 6.25
            // percent.
            KernelOverheadPercent = _totalRamMb > 0 ? e.KernelOverheadMb / _totalRamMb * 100.0 : 0;
            KernelPressureText = e.AutoPurged
                ? $"Kernel pool pressure: {e.KernelOverheadMb:F0} MB overhead — auto-purged standby list"
                : $"Kernel pool pressure: {e.KernelOverheadMb:F0} MB overhead — a driver may be leaking";
        });
    }

    private void OnPoolTagLeak(object? sender, PoolTagLeakDetectedEventArgs e)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Bytes become MiB, e.g. 157286400 bytes gives 150.
            var growthMb = e.DeltaBytes / (1024.0 * 1024.0);
            var tagKey = $"PoolTag:{e.Tag}";

            // Pool-tag rows are matched on the tag key alone, since they carry no PID.
            var existing = SuspectedLeaks.FirstOrDefault(l =>
                l.ProcessName.Equals(tagKey, StringComparison.OrdinalIgnoreCase));

            if (existing is not null)
            {
                if (growthMb > existing.GrowthMb)
                    existing.GrowthMb = growthMb;
                existing.Verdict = e.Verdict.ToString();
                existing.LastAllocs = e.DeltaAllocs;
                existing.LastFrees = e.DeltaFrees;
                existing.ActionTaken = $"Allocs {e.DeltaAllocs:N0}, Frees {e.DeltaFrees:N0}";
                return;
            }

            // StartAllocs and StartFrees are set only here, so later events update only the Last
            // values and the first counts stay as a baseline.
            SuspectedLeaks.Add(new LeakEntry
            {
                ProcessName = tagKey,
                Pid = 0,
                Verdict = e.Verdict.ToString(),
                GrowthMb = growthMb,
                StrikeCount = 0,
                StartAllocs = e.DeltaAllocs,
                StartFrees = e.DeltaFrees,
                LastAllocs = e.DeltaAllocs,
                LastFrees = e.DeltaFrees,
                ActionTaken = $"Allocs {e.DeltaAllocs:N0}, Frees {e.DeltaFrees:N0}",
                DetectedAt = DateTimeOffset.UtcNow,
            });
        });
    }
}

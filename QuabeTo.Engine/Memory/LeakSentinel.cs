using System.Diagnostics;
using QuabeTo.Engine.Settings;
using QuabeTo.Engine.Native;
using QuabeTo.Engine.Profiles;

namespace QuabeTo.Engine.Memory;

public sealed class LeakSentinel : IDisposable
{
    private Dictionary<LeakSensitivity, SensitivityPreset> _presets;
    private long _memoryLimitBytes;

    private static Dictionary<LeakSensitivity, SensitivityPreset> LoadPresets()
    {
        var s = SettingsService.Load();
        return new()
        {
            [LeakSensitivity.Low] = new(
                s.LeakPassiveIntervalSec * 1000,
                s.LeakPassiveGrowthMb,
                s.LeakPassiveWindowSec,
                s.LeakPassiveMaxStrikes,
                s.LeakPassiveKillEnabled),
            [LeakSensitivity.Medium] = new(
                s.LeakBalancedIntervalSec * 1000,
                s.LeakBalancedGrowthMb,
                s.LeakBalancedWindowSec,
                s.LeakBalancedMaxStrikes,
                s.LeakBalancedKillEnabled),
            [LeakSensitivity.High] = new(
                s.LeakAggressiveIntervalSec * 1000,
                s.LeakAggressiveGrowthMb,
                s.LeakAggressiveWindowSec,
                s.LeakAggressiveMaxStrikes,
                s.LeakAggressiveKillEnabled),
        };
    }

    private static long LoadMemoryLimitBytes()
    {
        var s = SettingsService.Load();
        // Clamped so the cap is always between 1 % and 80 % of physical RAM, never zero.
        var percent = Math.Clamp(s.LeakMemoryLimitPercent, 1, 80);
        MEMORYSTATUSEX ms = default;
        ms.Init();
        // If the native query fails, a 16 GB total is assumed so the limit stays non-zero.
        var totalBytes = NativeMethods.GlobalMemoryStatusEx(ref ms)
            ? (long)ms.ullTotalPhys
            : 16L * 1024 * 1024 * 1024;
        // For example, a total of 16 GB at 25 percent gives a limit of 4 GB.
        return (long)(totalBytes * percent / 100.0);
    }

    public event EventHandler<LeakDetectedEventArgs>? LeakDetected;
    /// <summary>Raised when memory held outside all user-mode working sets grows sharply.</summary>
    public event EventHandler<KernelPressureEventArgs>? KernelPressureDetected;
    /// <summary>Raised when a kernel pool tag (driver) is leaking pool memory.</summary>
    public event EventHandler<PoolTagLeakDetectedEventArgs>? PoolTagLeakDetected;
    /// <summary>Raised when the sensitivity level changes.</summary>
    public event EventHandler<LeakSensitivity>? SensitivityChanged;

    private readonly LeakTracker _tracker = new();
    private readonly PoolTagTracker _poolTagTracker = new();
    private readonly IReadOnlySet<string> _safelist;
    private Timer? _timer;
    private SensitivityPreset _preset;
    private LeakSensitivity _activeSensitivity;
    private bool _enabled = true;
    private readonly Dictionary<string, int> _strikes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LeakStrikeRecord> _strikeRecords = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> _limitedPids = [];
    private readonly HashSet<string> _autoBoostIgnored = new(StringComparer.OrdinalIgnoreCase);

    public LeakSentinel(IReadOnlySet<string> safelist)
    {
        _safelist = safelist;
        _presets = LoadPresets();
        var settings = SettingsService.Load();
        // Clamping to 0..2 assumes the enum's Low, Medium and High map to those values. An
        // out-of-range stored value therefore still finds a preset.
        _activeSensitivity = (LeakSensitivity)Math.Clamp(settings.ActiveLeakSensitivity, 0, 2);
        _preset = _presets[_activeSensitivity];
        _memoryLimitBytes = LoadMemoryLimitBytes();
        // Saved strikes are restored, so a process that leaked before a restart keeps its count.
        foreach (var record in LeakStrikeService.Load())
        {
            _strikes[record.ProcessName] = record.StrikeCount;
            _strikeRecords[record.ProcessName] = record;
        }
        StartTimer();
    }

    // No baseline until the first scan has measured one; nothing exceeds infinity.
    private double _prevKernelOverheadMb = double.PositiveInfinity;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            if (value) StartTimer();
            else StopTimer();
        }
    }

    /// <summary>Read-only snapshot of current strike counts per process, for UI display.</summary>
    public IReadOnlyDictionary<string, int> GetStrikes()
    {
        lock (_strikes)
        {
            return new Dictionary<string, int>(_strikes, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Reloads presets, memory limit, and restarts the timer to match what's currently saved.</summary>
    public void ReloadPresets()
    {
        _presets = LoadPresets();
        _preset = _presets[_activeSensitivity];
        _memoryLimitBytes = LoadMemoryLimitBytes();
        if (_enabled)
        {
            StopTimer();
            StartTimer();
        }
    }

    /// <summary>
    /// Replaces the set of processes the sentinel ignores: their strikes are cleared and
    /// no action is taken against them.
    /// </summary>
    public void SetAutoBoostIgnoredProcesses(IEnumerable<string> processNames)
    {
        lock (_autoBoostIgnored)
        {
            _autoBoostIgnored.Clear();
            foreach (var raw in processNames)
            {
                // Names are reduced to the process name, for example "C:\x\app.exe" becomes app.
                var name = Process.ActivityTracker.ToProcessName(raw ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(name))
                    _autoBoostIgnored.Add(name);
            }
        }
    }

    public LeakSensitivity ActiveSensitivity => _activeSensitivity;

    /// <summary>Switches the active sensitivity level, persists it, and restarts the timer.</summary>
    public void SetSensitivity(LeakSensitivity level)
    {
        // Setting the level already active does nothing: no save, no timer restart and no event.
        if (_activeSensitivity == level) return;
        _activeSensitivity = level;
        _preset = _presets[level];
        var settings = SettingsService.Load();
        settings.ActiveLeakSensitivity = (int)level;
        SettingsService.Save(settings);
        if (_enabled)
        {
            StopTimer();
            StartTimer();
        }
        SensitivityChanged?.Invoke(this, level);
    }

    public int CurrentIntervalSec => _preset.IntervalMs / 1000;
    public int CurrentGrowthMb => _preset.GrowthMb;
    public int CurrentWindowSec => _preset.WindowSeconds;
    public int CurrentMaxStrikes => _preset.MaxStrikes;

    public string GetProfileDescription()
    {
        var p = _preset;
        var killStr = p.KillEnabled ? $"kill after {p.MaxStrikes} strikes" : "kill disabled, throttle + trim only";
        return $"{_activeSensitivity} — monitoring every {p.IntervalMs / 1000}s, {killStr}";
    }

    public double GetTotalPhysicalRamMb()
    {
        MEMORYSTATUSEX ms = default;
        ms.Init();
        if (!NativeMethods.GlobalMemoryStatusEx(ref ms))
            return 16384;
        return ms.ullTotalPhys / 1048576.0;
    }

    public int GetCurrentThresholdMb() => _preset.GrowthMb;

    private void StartTimer()
    {
        StopTimer();
        // The first tick fires one full interval after start, not immediately. Each restart
        // through ReloadPresets or SetSensitivity delays the next scan by a full interval again.
        _timer = new Timer(Tick, null, _preset.IntervalMs, _preset.IntervalMs);
    }

    private void StopTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Tick(object? state) => RunScan(requireEnabled: true);

    /// <summary>
    /// Runs one scan immediately, independent of the background timer or the Enabled flag.
    /// Used by the UI's manual "Scan now" action.
    /// </summary>
    public void ScanNow() => RunScan(requireEnabled: false);

    /// <summary>
    /// Ticks run on thread-pool threads and can overlap with each other or with ScanNow. Only the
    /// strike, ignore and capped-pid collections are locked.
    /// </summary>
    private void RunScan(bool requireEnabled)
    {
        if (_disposed) return;
        if (requireEnabled && !_enabled) return;

        try
        {
            var now = DateTimeOffset.UtcNow;
            var snaps = new List<ProcessMemorySnapshot>();
            long totalUserWorkingSets = 0;
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                // Each Process is disposed after sampling; its Id and name are copied into the
                // snapshot first.
                using (p)
                {
                try
                {
                    var snap = new ProcessMemorySnapshot(
                        p.Id, p.ProcessName, p.WorkingSet64, p.PrivateMemorySize64, now);
                    snaps.Add(snap);
                    // Working sets are summed only for processes that could be read, so denied
                    // processes count toward the kernel estimate.
                    totalUserWorkingSets += p.WorkingSet64;
                }
                catch
                {
                    // Process may have exited or access was denied.
                }
                }
            }

            var growthThreshold = _preset.GrowthMb * 1024L * 1024L;

            // Kernel memory leak detection (driver pool tags): a driver whose pool usage keeps
            // growing with more allocations than frees usually means a buggy driver. Surfaced as
            // an event only - the sentinel never kills or throttles a driver, it can't.
            foreach (var pool in _poolTagTracker.Evaluate())
            {
                // A pool tag must pass both gates: growth of at least GrowthMb, and at least three
                // allocations per free. Using Math.Max(frees, 1) keeps a tag with zero frees
                // comparable. For example, 30 allocations against 0 frees passes, and 30 against
                // 12 does not.
                if (pool.DeltaBytes < growthThreshold) continue;
                if (pool.DeltaAllocs < 3.0 * Math.Max(pool.DeltaFrees, 1)) continue;

                // At ten or more allocations per free the verdict is raised to Confirmed, whatever
                // the tracker reported. For example, 100 allocations against 9 frees is Confirmed.
                var verdict = pool.DeltaAllocs >= 10 * Math.Max(pool.DeltaFrees, 1)
                    ? LeakVerdict.Confirmed
                    : pool.Verdict;
                PoolTagLeakDetected?.Invoke(this, new PoolTagLeakDetectedEventArgs(
                    pool.Tag, verdict, pool.DeltaBytes, pool.DeltaAllocs, pool.DeltaFrees));
            }

            // The tracker's window spans roughly WindowSeconds worth of scans.
            var windowCapacity = _preset.WindowSeconds / (_preset.IntervalMs / 1000);
            var evaluations = _tracker.Evaluate(snaps, growthThreshold, windowCapacity);

            foreach (var leak in evaluations)
            {
                if (IsAutoBoostIgnored(leak.ProcessName))
                {
                    ClearStrike(leak.ProcessName);
                    continue;
                }

                // A leak in a protected process, whatever its verdict, only raises an alert.
                if (_safelist.Contains(leak.ProcessName, StringComparer.OrdinalIgnoreCase))
                {
                    LeakDetected?.Invoke(this, new LeakDetectedEventArgs(
                        leak.ProcessName,
                        leak.Pid,
                        leak.Verdict,
                        leak.GrowthBytes,
                        GetStrike(leak.ProcessName),
                        ActionTaken: "Protected — alert only",
                        WasKilled: false,
                        MemoryLimitBytes: 0));
                    continue;
                }

                // Strikes are keyed by process name, not pid, so every instance of the same
                // executable adds to one shared count, and a restarted process keeps its earlier
                // strikes.
                var strike = IncrementStrike(leak.ProcessName);

                // Each strike takes the next step of the sensitivity's action table, so the milder
                // steps come first; the kill branch waits until strike reaches MaxStrikes.
                var action = ApplyStrikeAction(leak, strike);
                SaveStrike(leak, strike, action);

                // Cap the working set unless the process was just killed or killing is disabled.
                var killed = action == "Killed" || action == "Kill — disabled by settings";
                long limitApplied = 0;
                // Each pid is capped at most once. _limitedPids is never pruned, so a later
                // process that reuses the same pid is skipped.
                lock (_limitedPids)
                {
                    if (!killed && _memoryLimitBytes > 0 && !_limitedPids.Contains(leak.Pid))
                    {
                        if (MemoryLimiter.ApplyLimit(leak.Pid, _memoryLimitBytes))
                        {
                            _limitedPids.Add(leak.Pid);
                            limitApplied = _memoryLimitBytes;
                        }
                    }
                }

                LeakDetected?.Invoke(this, new LeakDetectedEventArgs(
                    leak.ProcessName,
                    leak.Pid,
                    leak.Verdict,
                    leak.GrowthBytes,
                    strike,
                    action,
                    action == "Killed",
                    limitApplied));
            }

            DetectKernelPressure(totalUserWorkingSets);
        }
        catch
        {
            // Sentinel must never crash the engine fetch loop.
        }
    }

    private int GetStrike(string processName)
    {
        lock (_strikes)
            return _strikes.GetValueOrDefault(processName, 0);
    }

    private int IncrementStrike(string processName)
    {
        lock (_strikes)
        {
            var next = _strikes.GetValueOrDefault(processName, 0) + 1;
            _strikes[processName] = next;
            return next;
        }
    }

    private void ClearStrike(string processName)
    {
        lock (_strikes)
        {
            _strikes.Remove(processName);
            if (_strikeRecords.Remove(processName))
                LeakStrikeService.Save(_strikeRecords.Values);
        }
    }

    private void SaveStrike(LeakEvaluation leak, int strike, string action)
    {
        lock (_strikes)
        {
            _strikeRecords[leak.ProcessName] = new LeakStrikeRecord(
                leak.ProcessName, leak.Pid, strike, DateTime.UtcNow, action);
            LeakStrikeService.Save(_strikeRecords.Values);
        }
    }

    private bool IsAutoBoostIgnored(string processName)
    {
        lock (_autoBoostIgnored)
            return _autoBoostIgnored.Contains(processName);
    }

    private string ApplyStrikeAction(LeakEvaluation leak, int strike)
    {
        return _activeSensitivity switch
        {
            LeakSensitivity.Low => ApplyLow(leak, strike),
            LeakSensitivity.Medium => ApplyMedium(leak, strike),
            LeakSensitivity.High => ApplyHigh(leak, strike),
            _ => "Unknown sensitivity",
        };
    }

    private string ApplyLow(LeakEvaluation leak, int strike)
    {
        switch (strike)
        {
            case 1:
                return "Logged warning";
            case 2:
                return TrimProcess(leak.Pid) ? "Trimmed working set" : "Trim failed";
            default:
                return strike < _preset.MaxStrikes ? "Persistent alert"
                    : _preset.KillEnabled
                    ? TryKill(leak)
                    : "Persistent alert — kill disabled";
        }
    }

    private string ApplyMedium(LeakEvaluation leak, int strike)
    {
        switch (strike)
        {
            case 1:
                return TrimProcess(leak.Pid) ? "Trimmed working set" : "Trim failed";
            case 2:
                return TryRestartOrThrottle(leak);
            default:
                return strike < _preset.MaxStrikes ? TryRestartOrThrottle(leak)
                    : _preset.KillEnabled
                    ? TryKill(leak)
                    : "Kill — disabled by settings";
        }
    }

    private string ApplyHigh(LeakEvaluation leak, int strike)
    {
        if (strike == 1 || strike < _preset.MaxStrikes)
            return TrimAndThrottle(leak);

        return _preset.KillEnabled ? TryKill(leak) : "Kill — disabled by settings";
    }

    private static bool TrimProcess(int pid) => WorkingSetTrimmer.TrimProcess(pid);

    private string TryRestartOrThrottle(LeakEvaluation leak)
    {
        // If it's a Windows service, restart the whole service.
        System.ServiceProcess.ServiceController[] services = [];
        try
        {
            // A service is matched when its service name equals the process name. A shared host
            // process can therefore match an unrelated service of the same name.
            services = System.ServiceProcess.ServiceController.GetServices();
            var svc = services
                .FirstOrDefault(s =>
                {
                    try
                    {
                        using var proc = System.Diagnostics.Process.GetProcessById(leak.Pid);
                        return s.ServiceName.Equals(proc.ProcessName, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { return false; }
                });

            if (svc != null && svc.CanStop)
            {
                svc.Stop();
                try
                {
                    // If the service does not stop within 10 s, WaitForStatus throws, and so does a
                    // failed Start. The failed restart is then reported with the state the service
                    // was left in.
                    svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    svc.Start();
                    return "Service restarted";
                }
                catch
                {
                    svc.Refresh();
                    return $"Service restart failed — left {svc.Status}";
                }
            }
        }
        catch { }
        finally
        {
            foreach (var service in services)
                service.Dispose();
        }

        // Fallback: trim and drop priority.
        return TrimAndThrottle(leak);
    }

    private string TrimAndThrottle(LeakEvaluation leak)
    {
        // The trim result is ignored; the returned text reports only the priority step.
        TrimProcess(leak.Pid);

        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(leak.Pid);
            if (p.PriorityClass != ProcessPriorityClass.BelowNormal)
            {
                p.PriorityClass = ProcessPriorityClass.BelowNormal;
                return "Trimmed + priority lowered";
            }
            return "Trimmed (already throttled)";
        }
        catch
        {
            return "Trimmed (priority change failed)";
        }
    }

    private string TryKill(LeakEvaluation leak)
    {
        // Checked again here, at the last step; the earlier safelist shortcut already turns
        // protected processes away.
        if (_safelist.Contains(leak.ProcessName, StringComparer.OrdinalIgnoreCase))
            return "Protected — alert only";

        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(leak.Pid);
            p.Kill();
            return "Killed";
        }
        catch
        {
            return "Kill failed";
        }
    }

    private void DetectKernelPressure(long totalUserWorkingSets)
    {
        MEMORYSTATUSEX ms = default;
        ms.Init();
        if (!NativeMethods.GlobalMemoryStatusEx(ref ms)) return;

        var totalMb = ms.ullTotalPhys / 1048576.0;
        var availMb = ms.ullAvailPhys / 1048576.0;
        var usedMb = totalMb - availMb;
        var userMb = totalUserWorkingSets / 1048576.0;

        // Approximates memory held by drivers/kernel/misc outside all user-mode working sets.
        var kernelMb = Math.Max(0, usedMb - userMb);

        // Compares against the previous scan only, so a slow climb below 20 MB per scan never
        // fires. The first scan after construction only sets the baseline.
        var spiked = kernelMb > _prevKernelOverheadMb + 20; // 20MB growth threshold
        _prevKernelOverheadMb = kernelMb;

        if (!spiked) return;

        var purged = false;
        // The standby list is purged only at High sensitivity; the other levels only raise the
        // event.
        if (_activeSensitivity == LeakSensitivity.High)
        {
            // In Aggressive mode, automatically flush the kernel standby list
            purged = StandbyListPurger.PurgeAggressive();
        }

        KernelPressureDetected?.Invoke(this, new KernelPressureEventArgs(kernelMb, spiked, purged));
    }

    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopTimer();
    }

    private sealed record SensitivityPreset(int IntervalMs, int GrowthMb, int WindowSeconds, int MaxStrikes, bool KillEnabled);
}

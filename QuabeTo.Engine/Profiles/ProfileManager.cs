/*
 * Decides when to trim memory and how to govern process priority and I/O for the selected mode.
 * Metrics reach OnMetricsUpdated, which checks a per-mode RAM threshold and cooldown before
 * calling Apply, while SetProfile calls Apply directly as a manual run. Apply admits one run at a
 * time, picks a light or aggressive trim, reapplies governance, re-elevates running boost targets,
 * measures the RAM gained, and may pause automatic runs after repeated low gains. Focus changes
 * are stored for the next governance pass, while auto-boost changes reapply governance at once.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuabeTo.Engine.Memory;
using QuabeTo.Engine.Monitoring;
using QuabeTo.Engine.Native;
using QuabeTo.Engine.Process;

namespace QuabeTo.Engine.Profiles;

public sealed class ProfileManager
{
    private readonly MemoryOptimizer _memory;
    /// <summary>
    /// The same set goes to the MemoryOptimizer and to every PriorityShifter and IoController call
    /// in this class.
    /// </summary>
    private readonly IReadOnlySet<string> _safelist;
    private ProfileMode _activeProfile;
    private bool _optimizationEnabled = true;
    private string? _focusProcess;
    private IReadOnlySet<string>? _autoBoostTargets;
    /// <summary>
    /// Replaced with a fresh copy on each OnAutoBoostChanged and cleared by
    /// RestoreRuntimePriorities; governance and ElevateToHigh both read it.
    /// </summary>
    private HashSet<string> _runningBoostTargets = new(StringComparer.OrdinalIgnoreCase);
    private bool _boostActive;

    private int _passiveCooldownSec = 30;
    private int _balancedCooldownSec = 30;
    private int _aggressiveCooldownSec = 30;
    /// <summary>
    /// RAM percent that must be strictly exceeded before Passive or Balanced runs automatically;
    /// Aggressive has no threshold.
    /// </summary>
    private int _passiveRamThreshold = 80;
    private int _balancedRamThreshold = 60;
    private DateTime _lastApplied = DateTime.MinValue;
    /// <summary>
    /// Read and written only under _applyLock; a caller that finds it set returns instead of
    /// waiting, so a SetProfile arriving during a run skips its own pass.
    /// </summary>
    private bool _applyInProgress;
    private readonly object _applyLock = new();

    // Low-impact trim settings to minimize UI input-lag.
    private readonly MemoryOptimizationOptions _lowImpactOptions = new(
        Batch: 24,
        PerProcessDelayMs: 6,
        BatchDelayMs: 12);
    /// <summary>
    /// Stamped only when an Aggressive run reports a standby purge, so OptimizeAggressive comes
    /// back no sooner than 120 seconds after a successful purge, while a run that purged nothing
    /// leaves the next Aggressive run free to try again.
    /// </summary>
    private DateTime _lastAggressiveStandbyPurge = DateTime.MinValue;
    private static readonly TimeSpan AggressiveStandbyCooldown = TimeSpan.FromSeconds(120);

    // Adaptive safety: if optimization gives almost no gain repeatedly,
    // temporarily pause aggressive automation even if metrics keep triggering.
    private int _consecutiveLowGainRuns;
    /// <summary>
    /// Example: three automatic runs in a row, each gaining under 64 MB, set this to now plus three
    /// minutes and reset the counter; automatic runs then return early until it passes, while
    /// manual runs ignore it.
    /// </summary>
    private DateTime _autoRecoveryUntilUtc = DateTime.MinValue;
    private static readonly TimeSpan AutoRecoveryCooldown = TimeSpan.FromMinutes(3);
    private const double LowGainThresholdMb = 64;
    private const int LowGainRunsBeforeRecovery = 3;

    public ProfileManager(IReadOnlySet<string> safelist)
    {
        _safelist = safelist;
        _memory = new MemoryOptimizer(safelist);
    }
    public ProfileMode ActiveProfile => _activeProfile;
    public bool IsOptimizationEnabled => _optimizationEnabled;
    /// <summary>Raised when the active profile changes via UI mode selection.</summary>
    public event EventHandler<ProfileMode>? ProfileChanged;

    /// <summary>Raised when the optimization switch is toggled on or off.</summary>
    public event EventHandler<bool>? OptimizationEnabledChanged;

    /// <summary>Raised after each actual optimization run with a summary of what was done.</summary>
    public event EventHandler<OptimizationEvent>? OptimizationCompleted;
    /// <summary>Raised only when aggressive boost state truly flips (set/cleared).</summary>
    public event EventHandler<bool>? AutoBoostEscalationChanged;

    public void SetProfile(ProfileMode mode)
    {
        _activeProfile = mode;
        // Profile selection is an explicit user action and should enable optimization.
        if (!_optimizationEnabled)
        {
            _optimizationEnabled = true;
            OptimizationEnabledChanged?.Invoke(this, true);
        }
        ProfileChanged?.Invoke(this, mode);
        // A manual run skips the auto-recovery pause and the cooldown, which only OnMetricsUpdated
        // checks, but it is dropped if another run is in progress.
        Apply(manualTrigger: true);
    }

    /// <summary>
    /// Switches the active mode without triggering an immediate optimization pass.
    /// Use when the caller will optimize separately (e.g. activation flow).
    /// </summary>
    public void SwitchProfile(ProfileMode mode)
    {
        // Leaves priorities as they are; the new mode's governance first takes effect at the next
        // Apply, OnAutoBoostChanged or re-enable.
        _activeProfile = mode;
        ProfileChanged?.Invoke(this, mode);
    }

    public void SetOptimizationEnabled(bool enabled)
    {
        if (_optimizationEnabled == enabled)
            return;

        _optimizationEnabled = enabled;

        if (!enabled)
        {
            // Clearing the clock, pause and counter lets the first qualifying metrics update after
            // re-enabling run at once.
            _lastApplied = DateTime.MinValue;
            _autoRecoveryUntilUtc = DateTime.MinValue;
            _consecutiveLowGainRuns = 0;
            // Boost state is kept here, so re-enabling can elevate the recorded running targets
            // again.
            PriorityShifter.RestoreAll(_safelist);
            IoController.RestoreAll(_safelist);
        }
        else
        {
            ApplyProfileGovernance();
            // In every path of this class elevation follows governance, so High is the last
            // priority change made to boost targets.
            if (_boostActive)
                PriorityShifter.ElevateToHigh(_runningBoostTargets);
        }

        OptimizationEnabledChanged?.Invoke(this, enabled);
    }

    public void DeactivateProfile()
    {
        SetOptimizationEnabled(false);
    }

    public void RestoreRuntimePriorities()
    {
        PriorityShifter.RestoreAll(_safelist);
        IoController.RestoreAll(_safelist);
        // Leaves the mode and the enabled switch alone and raises no escalation event; since
        // _boostActive becomes false, the next OnAutoBoostChanged that reports running targets
        // raises it as true.
        _runningBoostTargets.Clear();
        _boostActive = false;
    }

    /// <summary>
    /// Strips quotes, spaces, folder and ".exe", so "\"C:\Games\app.exe\"" becomes "app" and
    /// "my.app" stays. This writes the same field as SetAutoBoostTargets, and the last call wins.
    /// </summary>
    public void SetFocusTargets(IReadOnlySet<string> targets)
    {
        _autoBoostTargets = new HashSet<string>(
            targets.Select(ActivityTracker.ToProcessName),
            StringComparer.OrdinalIgnoreCase);
    }

    public void SetAutoBoostTargets(IReadOnlySet<string> targets)
    {
        // Stores names as given, without the stripping that SetFocusTargets applies.
        _autoBoostTargets = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);
    }

    public void ApplyPerformanceSettings(
        int passiveCooldown, int balancedCooldown, int aggressiveCooldown,
        int passiveThreshold, int balancedThreshold)
    {
        // Values are stored unchecked; a cooldown of zero or less lets every qualifying metrics
        // update start a run.
        _passiveCooldownSec = passiveCooldown;
        _balancedCooldownSec = balancedCooldown;
        _aggressiveCooldownSec = aggressiveCooldown;
        _passiveRamThreshold = passiveThreshold;
        _balancedRamThreshold = balancedThreshold;
    }

    public void OnFocusChanged(string? processName)
    {
        // Only stored; it affects priorities at the next governance pass.
        _focusProcess = processName;
    }

    public void OnAutoBoostChanged(IReadOnlySet<string> runningTargets, bool anyRunning)
    {
        _runningBoostTargets = new HashSet<string>(runningTargets, StringComparer.OrdinalIgnoreCase);

        var wasActive = _boostActive;
        _boostActive = anyRunning;

        // While optimization is off no priority changes; SetOptimizationEnabled(true) raises the
        // recorded targets.
        if (_optimizationEnabled)
        {
            ApplyProfileGovernance();

            if (_boostActive)
                PriorityShifter.ElevateToHigh(_runningBoostTargets);
        }

        // Raised only when the any-running flag flips; a changed set with targets still running
        // reruns governance and elevation but raises nothing.
        if (wasActive != anyRunning)
            AutoBoostEscalationChanged?.Invoke(this, anyRunning);
    }

    /// <summary>
    /// Whether auto-elevation targets are currently running (HIGH priority active).
    /// </summary>
    public bool IsBoostActive => _boostActive;

    public void OnMetricsUpdated(SystemMetrics metrics)
    {
        if (!_optimizationEnabled)
            return;

        // Strict comparison: with the Balanced threshold at 60, RamPercent 60 does not trigger and
        // 61 does; Aggressive always qualifies and is paced only by its cooldown.
        var shouldApply = _activeProfile switch
        {
            ProfileMode.Passive => metrics.RamPercent > _passiveRamThreshold,
            ProfileMode.Balanced => metrics.RamPercent > _balancedRamThreshold,
            ProfileMode.Aggressive => true,
            _ => false
        };

        if (!shouldApply)
            return;

        var cooldownSec = _activeProfile switch
        {
            ProfileMode.Passive => _passiveCooldownSec,
            ProfileMode.Balanced => _balancedCooldownSec,
            ProfileMode.Aggressive => _aggressiveCooldownSec,
            _ => 30
        };

        // Example: Balanced cooldown 30 with the last run 20 seconds ago returns here; at 31
        // seconds the run proceeds.
        if ((DateTime.UtcNow - _lastApplied).TotalSeconds < cooldownSec)
            return;

        Apply(manualTrigger: false);
    }

    private void Apply(bool manualTrigger)
    {
        lock (_applyLock)
        {
            if (_applyInProgress)
                return;
            _applyInProgress = true;
        }

        try
        {
            if (!_optimizationEnabled)
                return;
            if (!manualTrigger && DateTime.UtcNow < _autoRecoveryUntilUtc)
                return;

            // Stamped after the enabled and pause checks, so a paused automatic call does not
            // restart the cooldown clock.
            _lastApplied = DateTime.UtcNow;
            var availableBefore = GetAvailableRamMb();
            // Decided before the trim, and only for Aggressive, from the time since the last
            // successful standby purge.
            var shouldProbeAggressiveStandby = _activeProfile == ProfileMode.Aggressive &&
                (DateTime.UtcNow - _lastAggressiveStandbyPurge) >= AggressiveStandbyCooldown;

            if (_activeProfile is not (ProfileMode.Passive or ProfileMode.Balanced or ProfileMode.Aggressive))
                return;

            var result = _activeProfile switch
            {
                // Keep startup/background optimization light on all profiles.
                ProfileMode.Passive => _memory.OptimizeLight(_lowImpactOptions),
                ProfileMode.Balanced => _memory.OptimizeLight(_lowImpactOptions),
                ProfileMode.Aggressive => shouldProbeAggressiveStandby
                    ? _memory.OptimizeAggressive(_lowImpactOptions)
                    : _memory.OptimizeLight(_lowImpactOptions),
                _ => default
            };
            if (_activeProfile == ProfileMode.Aggressive && result.StandbyPurged)
                _lastAggressiveStandbyPurge = DateTime.UtcNow;

            ApplyProfileGovernance();
            if (_boostActive)
                PriorityShifter.ElevateToHigh(_runningBoostTargets);

            var availableAfter = GetAvailableRamMb();
            // Clamped so a drop in available RAM counts as zero gain; example: 2000 MB before and
            // 2040 after gives 40, under 64, so the low-gain counter rises.
            var recoveredMb = Math.Max(0, availableAfter - availableBefore);
            if (recoveredMb < LowGainThresholdMb)
                _consecutiveLowGainRuns++;
            else
                _consecutiveLowGainRuns = 0;

            // Manual runs still move the counter but never start a pause themselves.
            if (!manualTrigger && _consecutiveLowGainRuns >= LowGainRunsBeforeRecovery)
            {
                _autoRecoveryUntilUtc = DateTime.UtcNow + AutoRecoveryCooldown;
                _consecutiveLowGainRuns = 0;
            }

            var evt = new OptimizationEvent(
                _activeProfile,
                result.ProcessesTrimmed,
                result.StandbyPurged,
                recoveredMb,
                _boostActive);
            OptimizationCompleted?.Invoke(this, evt);
        }
        finally
        {
            // Cleared in finally so early returns and exceptions from the trim or governance still
            // release the guard; such exceptions reach the caller.
            lock (_applyLock)
            {
                _applyInProgress = false;
            }
        }
    }

    private void ApplyProfileGovernance()
    {
        switch (_activeProfile)
        {
            case ProfileMode.Passive:
                // Passive stays lightweight and non-intrusive.
                PriorityShifter.RestoreAll(_safelist);
                IoController.RestoreAll(_safelist);
                break;
            case ProfileMode.Balanced:
                // Balanced: throttle background apps moderately
                PriorityShifter.ShiftAll(_safelist, _focusProcess, ProcessPriorityClass.BelowNormal, _runningBoostTargets);
                IoController.RestoreAll(_safelist); // Don't throttle I/O on Balanced
                break;
            case ProfileMode.Aggressive:
                // Aggressive: aggressively throttle background apps
                PriorityShifter.ShiftAll(_safelist, _focusProcess, ProcessPriorityClass.Idle, _runningBoostTargets);
                // Only Aggressive throttles I/O; the other modes restore it.
                IoController.ThrottleAll(_safelist, _focusProcess, _runningBoostTargets);
                break;
        }
    }

    private static double GetAvailableRamMb()
    {
        var status = default(MEMORYSTATUSEX);
        status.Init();
        // A failed query gives 0, which skews the gain: a failed reading before and 3000 MB after
        // count as a 3000 MB gain and reset the counter.
        if (!NativeMethods.GlobalMemoryStatusEx(ref status))
            return 0;

        // Bytes to MiB, so 4294967296 bytes gives 4096.
        return status.ullAvailPhys / 1024d / 1024d;
    }
}

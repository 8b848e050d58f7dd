/*
 * Checks how ProfileManager runs optimizations. SetProfile runs one at once and sets other
 * processes' priority by profile, OnMetricsUpdated runs one when RAM is high enough and the
 * cooldown allows, and OnAutoBoostChanged raises the targets. Turning optimization off puts
 * priorities back to Normal and stops automatic runs. Each test watches a Grower's priority and
 * counts OptimizationCompleted events.
 */
using System.Diagnostics;
using QuabeTo.Engine.Monitoring;
using QuabeTo.Engine.Profiles;

namespace QuabeTo.Engine.Tests;

public class ProfileManagerTests
{
    private static SystemMetrics Ram(double percent) => new() { RamPercent = percent };

    [Fact]
    public void ManualRun_GovernsPerProfile_AndTurningOffRestores()
    {
        using var grower = new Grower();
        var manager = new ProfileManager(OtherProcesses.Instance);
        var runs = new List<OptimizationEvent>();
        manager.OptimizationCompleted += (_, e) => runs.Add(e);

        // Balanced gives BelowNormal, Aggressive gives Idle and Passive gives Normal; each run
        // trims one process and does no standby purge.
        manager.SetProfile(ProfileMode.Balanced);
        Assert.Equal(ProfileMode.Balanced, Assert.Single(runs).Profile);
        Assert.Equal(1, runs[0].ProcessesTrimmed);
        Assert.False(runs[0].StandbyPurged);
        Assert.Equal(ProcessPriorityClass.BelowNormal, grower.Priority);

        manager.SetProfile(ProfileMode.Aggressive);
        Assert.Equal(ProcessPriorityClass.Idle, grower.Priority);

        manager.SetProfile(ProfileMode.Passive);
        Assert.Equal(ProcessPriorityClass.Normal, grower.Priority);

        // Back on Balanced, so turning optimization off has a lowered priority to restore.
        manager.SetProfile(ProfileMode.Balanced);
        manager.SetOptimizationEnabled(false);
        Assert.False(manager.IsOptimizationEnabled);
        Assert.Equal(ProcessPriorityClass.Normal, grower.Priority);
    }

    [Fact]
    public void AutomaticRun_NeedsRamStrictlyAboveThreshold_AndWaitsForTheCooldown()
    {
        using var grower = new Grower();
        var manager = new ProfileManager(OtherProcesses.Instance);
        manager.SwitchProfile(ProfileMode.Balanced);
        // With these settings the line is 60 percent: a reading of 60 does not run, 61 does, and
        // 95 right after is held back by the cooldown.
        manager.ApplyPerformanceSettings(30, 3600, 30, 80, 60);
        int runs = 0;
        manager.OptimizationCompleted += (_, _) => runs++;

        manager.OnMetricsUpdated(Ram(60));
        Assert.Equal(0, runs);
        manager.OnMetricsUpdated(Ram(61));
        Assert.Equal(1, runs);
        manager.OnMetricsUpdated(Ram(95));
        Assert.Equal(1, runs);

        // While optimization is off, no reading runs, even one well above the line.
        manager.SetOptimizationEnabled(false);
        manager.OnMetricsUpdated(Ram(95));
        Assert.Equal(1, runs);
    }

    [Fact]
    public void LowGainAutomaticRuns_PauseAutomation_ButNotManualRuns()
    {
        using var grower = new Grower();
        var manager = new ProfileManager(OtherProcesses.Instance);
        manager.SwitchProfile(ProfileMode.Passive);
        // With these settings every reading of 90 qualifies, so the missing fourth run is the
        // low-gain pause; a manual SetProfile still runs, making four.
        manager.ApplyPerformanceSettings(0, 0, 0, 10, 10);
        int runs = 0;
        manager.OptimizationCompleted += (_, _) => runs++;

        // Trimming here frees nothing, so every run is a low-gain run.
        for (int i = 0; i < 4; i++)
            manager.OnMetricsUpdated(Ram(90));
        Assert.Equal(3, runs);

        manager.SetProfile(ProfileMode.Passive);
        Assert.Equal(4, runs);
    }

    [Fact]
    public void AutoBoostWhileOptimizationIsOff_ChangesNoPriority_UntilTurnedBackOn()
    {
        using var other = new Grower();
        using var target = new Grower();
        var manager = new ProfileManager(OtherProcesses.Instance);
        manager.SwitchProfile(ProfileMode.Balanced);
        manager.SetOptimizationEnabled(false);
        bool? escalated = null;
        manager.AutoBoostEscalationChanged += (_, on) => escalated = on;

        // While optimization is off, the escalation is still reported but neither priority moves.
        manager.OnAutoBoostChanged(new HashSet<string>([target.Name]), anyRunning: true);
        Assert.True(escalated);
        Assert.Equal((ProcessPriorityClass.Normal, ProcessPriorityClass.Normal), (other.Priority, target.Priority));

        // Turning optimization on applies the held boost: the target goes High and the other goes
        // BelowNormal under Balanced.
        manager.SetOptimizationEnabled(true);
        Assert.Equal((ProcessPriorityClass.BelowNormal, ProcessPriorityClass.High), (other.Priority, target.Priority));
    }
}

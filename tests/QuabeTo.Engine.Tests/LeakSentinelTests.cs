/*
 * Drives the leak sentinel against a process that grows on demand. The tests check the action each
 * strike takes under each sensitivity, that strikes and the chosen sensitivity outlive the
 * sentinel that made them, and that rising kernel overhead is reported. Each test saves presets
 * first, then builds sentinels with Enabled off and calls ScanNow itself. DriveToStrike scans
 * until the first LeakDetected for the grower's pid, so repeated calls on one sentinel and one
 * process climb the strike count.
 */
using System.Diagnostics;
using QuabeTo.Engine.Memory;
using QuabeTo.Engine.Profiles;
using QuabeTo.Engine.Settings;

namespace QuabeTo.Engine.Tests;

public class LeakSentinelTests
{
    /// <summary>
    /// Every sensitivity scans each minute (so the timer stays out of the way of ScanNow), keeps a
    /// window of 4 samples, strikes on 8 MB of growth and may kill from the given strike on.
    /// </summary>
    private static void SavePresets(LeakSensitivity active, bool killEnabled, int maxStrikes = 1)
    {
        // The 20 percent limit is the cap the first test checks: with 16384 MB of RAM it is 16384
        // × 1024 × 1024 × 20 / 100, truncated to 3435973836 bytes.
        var s = new AppSettings
        {
            ActiveLeakSensitivity = (int)active,
            LeakPassiveIntervalSec = 60, LeakPassiveGrowthMb = 8, LeakPassiveWindowSec = 240, LeakPassiveMaxStrikes = maxStrikes,
            LeakBalancedIntervalSec = 60, LeakBalancedGrowthMb = 8, LeakBalancedWindowSec = 240, LeakBalancedMaxStrikes = maxStrikes,
            LeakAggressiveIntervalSec = 60, LeakAggressiveGrowthMb = 8, LeakAggressiveWindowSec = 240, LeakAggressiveMaxStrikes = maxStrikes,
            LeakPassiveKillEnabled = killEnabled, LeakBalancedKillEnabled = killEnabled, LeakAggressiveKillEnabled = killEnabled,
            LeakMemoryLimitPercent = 20,
        };
        SettingsService.Save(s);
    }

    private static LeakSentinel NewSentinel()
    {
        var sentinel = new LeakSentinel(OtherProcesses.Instance);
        sentinel.Enabled = false;
        return sentinel;
    }

    /// <summary>Grows the process 4 MB before each scan until the sentinel strikes it.</summary>
    private static LeakDetectedEventArgs DriveToStrike(LeakSentinel sentinel, Grower grower)
    {
        LeakDetectedEventArgs? hit = null;
        EventHandler<LeakDetectedEventArgs> handler = (_, e) => { if (e.Pid == grower.Pid) hit = e; };
        sentinel.LeakDetected += handler;
        // Twelve scans bound the loop, so a sentinel that never strikes ends in the NotNull
        // failure below rather than a hang.
        for (int scan = 0; scan < 12 && hit is null; scan++)
        {
            grower.Grow(4);
            sentinel.ScanNow();
        }
        // Unhooked so a later call on the same sentinel is not written to by this handler.
        sentinel.LeakDetected -= handler;
        Assert.NotNull(hit);
        return hit;
    }

    [Fact]
    public void GrowingProcess_IsConfirmedStruckTrimmedAndCapped_AndKeepsStrikesAcrossRestarts()
    {
        SavePresets(LeakSensitivity.Medium, killEnabled: false);
        using var grower = new Grower();

        LeakDetectedEventArgs first;
        double totalBytes;
        using (var sentinel = NewSentinel())
        {
            first = DriveToStrike(sentinel, grower);
            // Read while the sentinel is alive; the expected cap is 20 percent of this total,
            // matched below to within 1 MiB.
            totalBytes = sentinel.GetTotalPhysicalRamMb() * 1024 * 1024;
        }

        Assert.Equal(LeakVerdict.Confirmed, first.Verdict);
        Assert.Equal(1, first.StrikeCount);
        Assert.Equal("Trimmed working set", first.ActionTaken);
        Assert.False(first.WasKilled);
        Assert.True(first.GrowthBytes >= 8L * 1024 * 1024);
        Assert.Equal((long)(totalBytes * 20 / 100.0), first.MemoryLimitBytes, 1024.0 * 1024);
        // The limit must also appear, space-delimited, in the grower's own "Max data size" line.
        Assert.Contains($" {first.MemoryLimitBytes} ", grower.Limit("Max data size"));

        var record = Assert.Single(LeakStrikeService.Load(), r => r.ProcessName == grower.Name);
        Assert.Equal((grower.Pid, 1, "Trimmed working set"), (record.Pid, record.StrikeCount, record.ActionTaken));

        // A fresh sentinel starts at the saved count of 1, so the next strike on the same process
        // is the second.
        using var restarted = NewSentinel();
        Assert.Equal(1, restarted.GetStrikes()[grower.Name]);
        var second = DriveToStrike(restarted, grower);
        Assert.Equal(2, second.StrikeCount);
        // Medium's second strike restarts a service of that name, else trims and throttles.
        Assert.Equal("Trimmed + priority lowered", second.ActionTaken);
    }

    [Fact]
    public void StrikeActions_FollowTheSensitivity_WhichIsSaved()
    {
        SavePresets(LeakSensitivity.Low, killEnabled: true);
        using var sentinel = NewSentinel();

        using (var low = new Grower())
            Assert.Equal("Logged warning", DriveToStrike(sentinel, low).ActionTaken);

        LeakSensitivity? changed = null;
        sentinel.SensitivityChanged += (_, level) => changed = level;
        // Changing sensitivity raises SensitivityChanged and saves the level, and a sentinel built
        // afterwards starts at it.
        sentinel.SetSensitivity(LeakSensitivity.High);
        Assert.Equal(LeakSensitivity.High, changed);
        Assert.Equal((int)LeakSensitivity.High, SettingsService.Load().ActiveLeakSensitivity);
        using (var reloaded = NewSentinel())
            Assert.Equal(LeakSensitivity.High, reloaded.ActiveSensitivity);

        // A new process starts its strikes at 1, so the first High strike trims and lowers
        // priority, leaving it BelowNormal.
        using var high = new Grower();
        Assert.Equal("Trimmed + priority lowered", DriveToStrike(sentinel, high).ActionTaken);
        Assert.Equal(ProcessPriorityClass.BelowNormal, high.Priority);

        // The second High strike on the same process kills it, and no memory limit is reported for
        // a kill.
        var kill = DriveToStrike(sentinel, high);
        Assert.Equal(("Killed", true, 0L), (kill.ActionTaken, kill.WasKilled, kill.MemoryLimitBytes));
        Assert.True(Wait.For(() => high.HasExited));
    }

    [Fact]
    public void Strikes_TakeTheMilderStepsFirst_AndKillOnlyAtMaxStrikes()
    {
        // Four strikes are allowed before a kill, so four strikes on one process show each step of
        // the Low ladder in order.
        SavePresets(LeakSensitivity.Low, killEnabled: true, maxStrikes: 4);
        using var sentinel = NewSentinel();
        using var grower = new Grower();

        var actions = Enumerable.Range(0, 4).Select(_ => DriveToStrike(sentinel, grower).ActionTaken).ToArray();

        Assert.Equal(["Logged warning", "Trimmed working set", "Persistent alert", "Killed"], actions);
    }

    [Fact]
    public void KillDisabled_NeverKills()
    {
        SavePresets(LeakSensitivity.High, killEnabled: false);
        using var sentinel = NewSentinel();
        using var grower = new Grower();

        // The first strike only brings the count to 1; the second is where High would kill.
        DriveToStrike(sentinel, grower);
        var second = DriveToStrike(sentinel, grower);

        Assert.Equal("Kill — disabled by settings", second.ActionTaken);
        Assert.False(grower.HasExited);
    }

    [Fact]
    public void KernelPressure_RisingSinceTheLastScan_IsReported_WithTheRefusedPurgeAtHigh()
    {
        SavePresets(LeakSensitivity.High, killEnabled: false);
        using var sentinel = NewSentinel();
        KernelPressureEventArgs? pressure = null;
        sentinel.KernelPressureDetected += (_, e) => pressure = e;

        // The sentinel's kernel overhead is used memory less the working sets it can see. A file
        // in /dev/shm is used memory in no working set: hold, for the second scan only, enough of
        // it to raise that overhead 20 MB past the first scan's, however little the machine has
        // in use.
        var held = $"/dev/shm/qbt-{Guid.NewGuid():N}";
        try
        {
            // Each line looks like "MemTotal: 16384000 kB": the name before the colon maps to the
            // second field divided by 1024, here 16000 MB.
            var meminfo = File.ReadLines("/proc/meminfo").ToDictionary(
                l => l[..l.IndexOf(':')], l => long.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
            // The first scan runs before the file exists and gives the baseline that the second
            // scan's overhead is compared with.
            sentinel.ScanNow();
            long workingSets = 0;
            foreach (var p in System.Diagnostics.Process.GetProcesses())
                using (p) try { workingSets += p.WorkingSet64; } catch (InvalidOperationException) { }
            // If working sets exceed used memory, the overhead starts below zero, so that gap is
            // held first, then 20 MB and 64 more: working sets of 5000 MB against 4000 MB in use
            // give 1000 + 84 = 1084 MB.
            var holdMb = Math.Max(0, workingSets / (1024 * 1024) - (meminfo["MemTotal"] - meminfo["MemAvailable"])) + 20 + 64;
            using (var file = File.Create(held))
                for (var chunk = new byte[1024 * 1024]; holdMb-- > 0;)
                    file.Write(chunk);

            sentinel.ScanNow();
        }
        finally
        {
            File.Delete(held);
        }

        Assert.NotNull(pressure);
        Assert.True(pressure.IsRising);
        Assert.False(pressure.AutoPurged);
        Assert.True(pressure.KernelOverheadMb > 20);
    }
}

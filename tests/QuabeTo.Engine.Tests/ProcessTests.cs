/*
 * Exercises the process services against Grower processes. ActivityTracker reports targets that
 * start and stop, FocusBoostTracker follows the foreground process, and FocusBoostPriorityManager
 * raises only the focused one. ProcessSnapshotService builds snapshots without overlapping ticks,
 * PriorityShifter and IoController honour their name filters, and InstalledAppScanner picks a
 * game's exe. Handlers may run on other threads, so shared lists sit under locks and conditions
 * are polled with Wait.For. Each foreground set through NativeEnvironment is cleared in a finally
 * block so it cannot carry into other tests.
 */
using System.Diagnostics;
using QuabeTo.Engine.Process;

namespace QuabeTo.Engine.Tests;

public class ProcessTests
{
    [Fact]
    public void ActivityTracker_ReportsTargetsStartingAndStopping()
    {
        using var tracker = new ActivityTracker(TimeSpan.FromMilliseconds(50));
        var started = new List<string>();
        var stopped = new List<string>();
        AutoBoostChangedEventArgs? last = null;
        tracker.TargetStarted += (_, n) => { lock (started) started.Add(n); };
        tracker.TargetStopped += (_, n) => { lock (stopped) stopped.Add(n); };
        tracker.Changed += (_, e) => last = e;

        // Not in a using, because disposing it at a chosen moment is what makes the tracker see
        // the target stop.
        var grower = new Grower();
        // The target is given as a quoted full path with .exe, yet started and stopped report the
        // bare process name.
        tracker.SetTargets([$"\"/opt/games/{grower.Name}.exe\""]);
        Assert.True(Wait.For(() => { lock (started) return started.Contains(grower.Name); }));
        Assert.True(Wait.For(() => last is { AnyTargetRunning: true }));
        Assert.Contains(grower.Name, tracker.GetRunningTargets());

        grower.Dispose();
        Assert.True(Wait.For(() => { lock (stopped) return stopped.Contains(grower.Name); }));
        Assert.True(Wait.For(() => last is { AnyTargetRunning: false }));
        Assert.Empty(tracker.GetRunningTargets());
    }

    [Fact]
    public void FocusBoost_ReportsTheFocusedProcess_AndRaisesOnlyIt()
    {
        using var focused = new Grower();
        using var other = new Grower();
        string? reported = null;
        // Set before the tracker is built, so the focus is in place from its start.
        NativeEnvironment.SetForeground(focused.Pid);
        try
        {
            using var tracker = new FocusBoostTracker(TimeSpan.FromMilliseconds(50));
            tracker.FocusChanged += (_, name) => reported = name;
            Assert.True(Wait.For(() => reported == focused.Name));
            Assert.Equal(focused.Name, tracker.CurrentFocusedProcess);

            // Clearing the foreground must bring CurrentFocusedProcess back to null.
            NativeEnvironment.SetForeground(null);
            Assert.True(Wait.For(() => tracker.CurrentFocusedProcess is null));
        }
        finally
        {
            NativeEnvironment.SetForeground(null);
        }

        // The manager raises the named process to High and returns the one it raised before to
        // Normal; with null it leaves none raised, and the others stay Normal.
        var manager = new FocusBoostPriorityManager();
        manager.ApplyFocusedProcess(focused.Name);
        Assert.Equal(ProcessPriorityClass.High, focused.Priority);
        Assert.Equal(ProcessPriorityClass.Normal, other.Priority);

        manager.ApplyFocusedProcess(other.Name);
        Assert.Equal(ProcessPriorityClass.Normal, focused.Priority);
        Assert.Equal(ProcessPriorityClass.High, other.Priority);

        manager.ApplyFocusedProcess(null);
        Assert.Equal(ProcessPriorityClass.Normal, other.Priority);
    }

    [Fact]
    public void ProcessSnapshotService_GivesStatusCpuMemoryAndWindow()
    {
        using var squelched = new Grower();
        using var boosted = new Grower();
        NativeEnvironment.SetForeground(boosted.Pid);
        var snapshots = new List<ProcessSnapshot[]>();
        try
        {
            using var service = new ProcessSnapshotService(TimeSpan.FromMilliseconds(300));
            // Both growers are in the second list, yet the boosted one, also a boost target and in
            // the foreground, is reported Boosted rather than Squelched.
            var names = new HashSet<string>([squelched.Name, boosted.Name], StringComparer.OrdinalIgnoreCase);
            service.SetLists(new HashSet<string> { "systemd" }, names);
            service.SetBoostTargets([boosted.Name]);
            service.SnapshotReady += (_, s) => { lock (snapshots) snapshots.Add(s); };

            // Keep this process busy so the next snapshot measures its CPU.
            var spin = Stopwatch.StartNew();
            // Busy-spins for 900 ms, three 300 ms intervals, so later snapshots catch this process
            // using CPU.
            while (spin.ElapsedMilliseconds < 900) { }
            Assert.True(Wait.For(() => { lock (snapshots) return snapshots.Count >= 3; }));
        }
        finally
        {
            NativeEnvironment.SetForeground(null);
        }

        var latest = snapshots[^1];
        var s = Assert.Single(latest, p => p.Pid == squelched.Pid);
        Assert.Equal((squelched.Name, PpoStatus.Squelched, false, "Normal"), (s.Name, s.Status, s.HasVisibleWindow, s.ProcessPriority));
        Assert.True(s.MemoryBytes > 0);
        var b = Assert.Single(latest, p => p.Pid == boosted.Pid);
        Assert.Equal((PpoStatus.Boosted, true), (b.Status, b.HasVisibleWindow));
        // The first snapshot is left out, and the CPU reading is looked for only in the ones after
        // it.
        Assert.Contains(snapshots.Skip(1).SelectMany(x => x), p => p.Pid == Environment.ProcessId && p.CpuPercent > 0);
    }

    [Fact]
    public void ProcessSnapshotService_TicksNeverOverlap_WhenOneOutlastsTheInterval()
    {
        var gate = new object();
        int running = 0, most = 0, ticks = 0;
        // Each handler call sleeps 200 ms against a 20 ms interval; most must stay 1, so no tick
        // starts while another's handler is still running.
        using (var service = new ProcessSnapshotService(TimeSpan.FromMilliseconds(20)))
        {
            service.SnapshotReady += (_, _) =>
            {
                lock (gate) most = Math.Max(most, ++running);
                Thread.Sleep(200);
                lock (gate) { running--; ticks++; }
            };
            Assert.True(Wait.For(() => { lock (gate) return ticks >= 5; }));
        }
        Assert.Equal(1, most);
    }

    [Fact]
    public void PriorityShifter_And_IoController_ActOnlyOutsideTheSafelist()
    {
        using var grower = new Grower();
        var others = OtherProcesses.Instance;

        // Naming the grower, as the first name or in the set, excludes it: nothing is shifted and
        // it stays Normal.
        Assert.Equal(0, PriorityShifter.ShiftAll(others, grower.Name, ProcessPriorityClass.Idle));
        Assert.Equal(0, PriorityShifter.ShiftAll(others, null, ProcessPriorityClass.Idle,
            new HashSet<string>([grower.Name])));
        Assert.Equal(ProcessPriorityClass.Normal, grower.Priority);

        // With no filter the count is 1 and the grower drops to BelowNormal; RestoreAll later
        // brings it back to Normal.
        Assert.Equal(1, PriorityShifter.ShiftAll(others, null, ProcessPriorityClass.BelowNormal));
        Assert.Equal(ProcessPriorityClass.BelowNormal, grower.Priority);
        Assert.Equal(1, PriorityShifter.ElevateToHigh(new HashSet<string>([grower.Name])));
        Assert.Equal(ProcessPriorityClass.High, grower.Priority);
        PriorityShifter.RestoreAll(others);
        Assert.Equal(ProcessPriorityClass.Normal, grower.Priority);

        // The stand-in refuses I/O priority on handles it did not open, so nothing is throttled.
        Assert.Equal(0, IoController.ThrottleAll(others, null));
        IoController.RestoreAll(others);
    }

    [Fact]
    public void InstalledAppScanner_FindsGamesInLauncherFolders()
    {
        var root = DriveInfo.GetDrives().First(d => d.IsReady && d.DriveType == DriveType.Fixed).RootDirectory.FullName;
        var xbox = Path.Combine(root, "XboxGames");
        // Noted so cleanup removes the whole XboxGames folder only when the test made it, and
        // otherwise just the game folder.
        bool createdXbox = !Directory.Exists(xbox);
        var game = "QbtGame" + Guid.NewGuid().ToString("N")[..6];
        var content = Directory.CreateDirectory(Path.Combine(xbox, game, "Content")).FullName;
        try
        {
            // Three exes of different sizes are written, and the expected one is the one named
            // after the game folder, not the larger setup.exe nor the Launcher.
            File.WriteAllBytes(Path.Combine(content, "setup.exe"), new byte[4096]);
            File.WriteAllBytes(Path.Combine(content, game + "Launcher.exe"), new byte[64]);
            File.WriteAllBytes(Path.Combine(content, game + ".exe"), new byte[1024]);

            InstalledAppScanner.Refresh();
            var app = Assert.Single(InstalledAppScanner.GetApps(), a => a.DisplayName == game);

            Assert.Equal((game, AppSource.Xbox, "Xbox"), (app.ProcessName, app.Source, app.Publisher));
            Assert.Equal(Path.Combine(content, game + ".exe"), app.ExePath);
        }
        finally
        {
            Directory.Delete(createdXbox ? xbox : Path.Combine(xbox, game), recursive: true);
            // Refreshed again so later GetApps calls no longer list the deleted game.
            InstalledAppScanner.Refresh();
        }
    }
}

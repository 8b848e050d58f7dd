using QuabeTo.Engine.Memory;

namespace QuabeTo.Engine.Tests;

public class MemoryTests
{
    private const long Mb = 1024 * 1024;
    // Above any pid Linux hands out, so no process has it.
    private const int DeadPid = 0x3FFFFFFF;

    [Fact]
    public void MemoryOptimizer_TrimsWhatIsNotSafelisted_AndReportsTheRefusedPurge()
    {
        using var grower = new Grower();
        var optimizer = new MemoryOptimizer(OtherProcesses.Instance);

        Assert.Equal(new MemoryOptimizationResult(1, false), optimizer.OptimizeLight());
        Assert.Equal(new MemoryOptimizationResult(1, false),
            optimizer.OptimizeAggressive(new MemoryOptimizationOptions(1, 1, 1)));
    }

    [Fact]
    public void PoolTagTracker_GrowingTag_IsSuspectedThenConfirmed()
    {
        // Each created file adds a dentry to the kernel's "dentry" slab, reported as tag "dent".
        var dir = Directory.CreateTempSubdirectory("qbt-pool-").FullName;
        try
        {
            var tracker = new PoolTagTracker();
            var verdicts = new List<LeakVerdict>();
            tracker.Evaluate();
            for (int tick = 0; tick < 6; tick++)
            {
                for (int i = 0; i < 3000; i++)
                    File.WriteAllBytes(Path.Combine(dir, $"{tick}-{i}"), []);
                var dent = tracker.Evaluate().FirstOrDefault(e => e.Tag == "dent");
                verdicts.Add(dent?.Verdict ?? LeakVerdict.Normal);
            }

            Assert.Equal(
                [LeakVerdict.Normal, LeakVerdict.Normal, LeakVerdict.Suspected,
                 LeakVerdict.Suspected, LeakVerdict.Suspected, LeakVerdict.Confirmed],
                verdicts);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    private static ProcessMemorySnapshot Snap(int pid, long privateMb) =>
        new(pid, "qbtsynthetic", privateMb * Mb, privateMb * Mb, DateTimeOffset.UtcNow);

    private static IReadOnlyList<LeakEvaluation> Feed(LeakTracker tracker, int pid, params long[] privateMb)
    {
        IReadOnlyList<LeakEvaluation> last = [];
        foreach (var mb in privateMb)
            last = tracker.Evaluate([Snap(pid, mb)], 10 * Mb, 5);
        return last;
    }

    [Fact]
    public void LeakTracker_Verdicts()
    {
        // Steady growth over a full window; the trim cannot run, so Suspected is reported at once.
        var suspected = Assert.Single(Feed(new LeakTracker(), DeadPid, 100, 104, 108, 112, 116));
        Assert.Equal(LeakVerdict.Suspected, suspected.Verdict);
        Assert.Equal(16 * Mb, suspected.GrowthBytes);

        // Too few samples (under 80 % of the window), too little growth, a drop of over 2 MiB, or
        // growth that comes only late: no verdict.
        Assert.Empty(Feed(new LeakTracker(), DeadPid, 100, 110, 120));
        Assert.Empty(Feed(new LeakTracker(), DeadPid, 100, 102, 104, 106, 108));
        Assert.Empty(Feed(new LeakTracker(), DeadPid, 100, 110, 105, 115, 125));
        Assert.Empty(Feed(new LeakTracker(), DeadPid, 100, 100, 101, 101, 140));
    }

    [Fact]
    public void LeakTracker_TrimTest_ConfirmsOnlyWhenGrowthGoesOn()
    {
        using var grower = new Grower();

        // The trim succeeds, so the verdict waits for the next sample.
        var tracker = new LeakTracker();
        Assert.Empty(Feed(tracker, grower.Pid, 100, 104, 108, 112));
        var confirmed = Assert.Single(Feed(tracker, grower.Pid, 116));
        Assert.Equal(LeakVerdict.Confirmed, confirmed.Verdict);
        Assert.Equal(16 * Mb, confirmed.GrowthBytes);

        // No growth after the trim: the history restarts instead, and rising again does not
        // confirm until the window has filled anew.
        var settled = new LeakTracker();
        Assert.Empty(Feed(settled, grower.Pid, 100, 104, 108, 112));
        Assert.Empty(Feed(settled, grower.Pid, 112));
        Assert.Empty(Feed(settled, grower.Pid, 116));
    }
}

/*
 * Checks that SystemMonitor reports plausible CPU and RAM figures and switches to a new interval
 * through ChangeInterval. It also holds its first sample back while startup deferral is on,
 * releasing it once UpdateStartupDeferral turns deferral off.
 */
using QuabeTo.Engine.Monitoring;

namespace QuabeTo.Engine.Tests;

public class MonitoringTests
{
    [Fact]
    public void SystemMonitor_SamplesCpuAndRam_AndFollowsANewInterval()
    {
        var samples = new List<SystemMetrics>();
        // The first sample comes after a short startup delay, so the handler is in place for it.
        using var monitor = new SystemMonitor(TimeSpan.FromMinutes(10), true, TimeSpan.FromMilliseconds(300));
        monitor.MetricsUpdated += (_, m) => { lock (samples) samples.Add(m); };

        Assert.True(Wait.For(() => { lock (samples) return samples.Count >= 1; }));
        // The first interval is ten minutes, so the later samples can only come from the new 50 ms
        // one.
        monitor.ChangeInterval(TimeSpan.FromMilliseconds(50));
        Assert.True(Wait.For(() => { lock (samples) return samples.Count >= 3; }));

        SystemMetrics last;
        lock (samples) last = samples[^1];
        Assert.InRange(last.CpuPercent, 0, 100);
        Assert.True(last.RamTotalGb > 0);
        Assert.InRange(last.RamUsedGb, 0.01, last.RamTotalGb);
        // RamPercent must equal used over total times 100; for example, 4 of 16 GB gives 25.
        Assert.Equal(last.RamUsedGb / last.RamTotalGb * 100, last.RamPercent, 6);
        Assert.True(last.Timestamp > DateTimeOffset.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public void SystemMonitor_LightweightStartup_DefersTheFirstSampleUntilTurnedOff()
    {
        int count = 0;
        using var monitor = new SystemMonitor(TimeSpan.FromMilliseconds(50), true, TimeSpan.FromSeconds(30));
        monitor.MetricsUpdated += (_, _) => Interlocked.Increment(ref count);

        // 400 ms spans eight 50 ms intervals, yet no sample may arrive while the 30 s deferral
        // holds.
        Thread.Sleep(400);
        Assert.Equal(0, Volatile.Read(ref count));

        monitor.UpdateStartupDeferral(false, TimeSpan.FromSeconds(30));
        Assert.True(Wait.For(() => Volatile.Read(ref count) > 0));
    }
}

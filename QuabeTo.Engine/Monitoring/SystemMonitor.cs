using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Monitoring;

/// <summary>
/// Samples CPU and RAM on a timer and raises <see cref="MetricsUpdated"/> with each sample. With
/// lightweight startup on, the first sample waits until the startup delay has passed.
/// </summary>
public sealed class SystemMonitor : IDisposable
{
    private const double BytesPerGb = 1024d * 1024d * 1024d;

    private readonly Timer _timer;
    private readonly object _lock = new();
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    private TimeSpan _interval;
    private bool _started;
    private bool _disposed;
    private long _prevIdle, _prevKernel, _prevUser;

    public event EventHandler<SystemMetrics>? MetricsUpdated;

    public SystemMonitor(TimeSpan interval, bool lightweightStartupEnabled, TimeSpan startupDelay)
    {
        _interval = interval;
        // The first CPU reading is measured against this baseline.
        NativeMethods.GetSystemTimes(out _prevIdle, out _prevKernel, out _prevUser);
        _timer = new Timer(Tick);
        UpdateStartupDeferral(lightweightStartupEnabled, startupDelay);
    }

    /// <summary>Changes the sampling interval; the next sample comes one new interval from now.</summary>
    public void ChangeInterval(TimeSpan interval)
    {
        lock (_lock)
        {
            if (_disposed || interval == _interval)
                return;
            _interval = interval;
            if (_started)
                _timer.Change(interval, interval);
        }
    }

    /// <summary>
    /// Before the first sample, reschedules it: with deferral on it comes once the delay has
    /// passed since the monitor was created, with deferral off at once. Later calls do nothing.
    /// </summary>
    public void UpdateStartupDeferral(bool enabled, TimeSpan delay)
    {
        lock (_lock)
        {
            if (_disposed || _started)
                return;
            var due = enabled ? delay - (DateTime.UtcNow - _createdUtc) : TimeSpan.Zero;
            _timer.Change(due > TimeSpan.Zero ? due : TimeSpan.Zero, _interval);
        }
    }

    private void Tick(object? state)
    {
        SystemMetrics metrics;
        lock (_lock)
        {
            if (_disposed)
                return;
            _started = true;
            metrics = Sample();
        }
        MetricsUpdated?.Invoke(this, metrics);
    }

    private SystemMetrics Sample()
    {
        double cpu = 0;
        if (NativeMethods.GetSystemTimes(out var idle, out var kernel, out var user))
        {
            // Kernel time includes idle time, so busy time is kernel plus user less idle.
            var total = (kernel - _prevKernel) + (user - _prevUser);
            var idleDelta = idle - _prevIdle;
            if (total > 0)
                cpu = Math.Clamp((total - idleDelta) * 100.0 / total, 0, 100);
            (_prevIdle, _prevKernel, _prevUser) = (idle, kernel, user);
        }

        var status = default(MEMORYSTATUSEX);
        status.Init();
        double totalGb = 0, usedGb = 0, ramPercent = 0;
        if (NativeMethods.GlobalMemoryStatusEx(ref status) && status.ullTotalPhys > 0)
        {
            totalGb = status.ullTotalPhys / BytesPerGb;
            usedGb = (status.ullTotalPhys - status.ullAvailPhys) / BytesPerGb;
            ramPercent = usedGb / totalGb * 100.0;
        }

        return new SystemMetrics
        {
            CpuPercent = cpu,
            RamPercent = ramPercent,
            RamUsedGb = usedGb,
            RamTotalGb = totalGb,
            Timestamp = DateTimeOffset.UtcNow,
        };
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            _timer.Dispose();
        }
    }
}

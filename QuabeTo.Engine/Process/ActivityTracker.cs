using System.Diagnostics;
using System.IO;
using System.Linq;

namespace QuabeTo.Engine.Process;

/// <summary>
/// Polls running processes and tracks which of the configured focus targets are active.
/// </summary>
public sealed class ActivityTracker : IDisposable
{
    private readonly Timer _timer;
    private HashSet<string> _targets = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _lastRunning = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Raised whenever the set of running targets changes.</summary>
    public event EventHandler<AutoBoostChangedEventArgs>? Changed;
    public event EventHandler<string>? TargetStarted;
    public event EventHandler<string>? TargetStopped;
    private bool _disposed;

    public ActivityTracker(TimeSpan pollInterval)
    {
        // The first tick fires immediately, then one fires every pollInterval on the thread pool.
        // Ticks can overlap if a scan takes longer than the interval.
        _timer = new Timer(Tick, null, TimeSpan.Zero, pollInterval);
    }

    /// <summary>Updates the list of process names to watch. No restart needed.</summary>
    public void SetTargets(IEnumerable<string> processNames)
    {
        lock (_lock)
        {
            // The set is replaced whole rather than edited, so a tick that copied the reference
            // under the lock sees either the old set or the new one.
            _targets = new HashSet<string>(processNames.Select(ToProcessName), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The process name a target gives: quotes, spaces and folder are dropped and only ".exe" is
    /// cut, so "C:\x\app.exe" gives app and my.app stays my.app, as Process.ProcessName has it.
    /// </summary>
    public static string ToProcessName(string target)
    {
        var name = Path.GetFileName(target.Trim('"', ' '));
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>Returns a snapshot of whichever targets are running right now.</summary>
    public IReadOnlySet<string> GetRunningTargets()
    {
        lock (_lock)
            return new HashSet<string>(_lastRunning, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Returns a snapshot of all running process names (including non-targets).</summary>
    public static IReadOnlySet<string> GetAllRunningProcessNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Names compare case-insensitively and duplicates collapse. Processes that fail are
            // skipped, so the result may be partial or empty.
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                try { names.Add(p.ProcessName); }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
        return names;
    }

    private void Tick(object? _)
    {
        HashSet<string> targets;
        lock (_lock)
            targets = _targets;

        // With no targets, every previously running target is reported stopped once. After that
        // nothing is raised until targets are set again.
        if (targets.Count == 0)
        {
            lock (_lock)
            {
                if (_lastRunning.Count > 0)
                {
                    var stopped = _lastRunning.ToList();
                    _lastRunning = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var name in stopped)
                        TargetStopped?.Invoke(this, name);
                    Changed?.Invoke(this, new AutoBoostChangedEventArgs(_lastRunning, false));
                }
            }
            return;
        }

        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    // ProcessName has no ".exe", which matches the normalized target names.
                    if (targets.Contains(p.ProcessName))
                        running.Add(p.ProcessName);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }

        lock (_lock)
        {
            // Events fire only when the running set differs from the last tick.
            var changed = !_lastRunning.SetEquals(running);
            if (!changed)
                return;

            foreach (var name in running)
            {
                if (!_lastRunning.Contains(name))
                    TargetStarted?.Invoke(this, name);
            }

            foreach (var name in _lastRunning)
            {
                if (!running.Contains(name))
                    TargetStopped?.Invoke(this, name);
            }

            _lastRunning = running;

            // Raised inside the lock, so overlapping ticks deliver their changes in order. The
            // flag is true when at least one target is running.
            Changed?.Invoke(this, new AutoBoostChangedEventArgs(running, running.Count > 0));
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _timer.Dispose();
    }
}

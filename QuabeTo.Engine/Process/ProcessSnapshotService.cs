/*
 * Samples every running process on a timer thread and raises SnapshotReady with one record per
 * process: CPU share, working set, disk throughput, publisher, uptime, priority, affinity, window
 * visibility and a status picked from configured name lists. CPU and disk rates are differences
 * against the previous tick's readings, which are kept in two dictionaries that swap roles at the
 * end of each tick. SetLists and SetBoostTargets replace the name sets under a lock, and each tick
 * copies the references once at its start. Polling begins as soon as the constructor runs, and
 * Dispose stops the timer.
 */
using QuabeTo.Engine.Native;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace QuabeTo.Engine.Process;

public sealed class ProcessSnapshotService : IDisposable
{
    private const uint GW_OWNER = 4;

    private readonly Timer _timer;
    private bool _disposed;

    public event EventHandler<ProcessSnapshot[]>? SnapshotReady;

    /// <summary>
    /// One tick's readings for a pid, used as the baseline when the next tick computes rates.
    /// </summary>
    private sealed record PrevEntry(TimeSpan CpuTime, ulong IoBytes, DateTimeOffset Stamp);

    /// <summary>
    /// Holds the last completed tick's readings, keyed by pid.
    /// </summary>
    private Dictionary<int, PrevEntry> _prev = new();
    /// <summary>
    /// Filled during a tick and then swapped with _prev, so a pid missing from this tick loses its
    /// baseline.
    /// </summary>
    private Dictionary<int, PrevEntry> _next = new();
    /// <summary>
    /// Publisher per pid, read once and reused on later ticks, including an empty result.
    /// </summary>
    private readonly Dictionary<int, string> _publisherCache = new();
    private readonly object _lock = new();
    // 1 while a tick runs; a tick that finds one running is skipped, so ticks never overlap.
    private int _ticking;

    /// <summary>
    /// The set is replaced as a whole each tick and is not changed after it is assigned.
    /// </summary>
    private volatile HashSet<int> _visibleWindowPids = new HashSet<int>();

    private static readonly HashSet<string> SelfNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "PPO_V1.2.5", "PPO_Basic", "PPO_Expert", "QuabeTo.UI", "QuabeTo.Engine"
    };

    /// <summary>
    /// Matches the exact names case-insensitively, or any name beginning with one of the three
    /// prefixes.
    /// </summary>
    private static bool IsSelfProcess(string name)
    {
        if (SelfNames.Contains(name)) return true;
        return name.StartsWith("PPO_Basic", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("PPO_Expert", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("PPO_V", StringComparison.OrdinalIgnoreCase);
    }

    public ProcessSnapshotService(TimeSpan pollInterval)
    {
        // A zero due time starts the first tick right away on a thread-pool thread, which can
        // happen before SetLists is called, so the first snapshot may use the empty default lists.
        _timer = new Timer(Tick, null, TimeSpan.Zero, pollInterval);
    }

    private IReadOnlySet<string> _guardedList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlySet<string> _squelchList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlySet<string> _boostTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The sets are kept by reference, and a tick reads them outside the lock after copying the
    /// references.
    /// </summary>
    public void SetLists(IReadOnlySet<string> guardedList, IReadOnlySet<string> squelchList)
    {
        lock (_lock)
        {
            _guardedList = guardedList;
            _squelchList = squelchList;
        }
    }

    public void SetBoostTargets(IEnumerable<string> processNames)
    {
        lock (_lock)
        {
            // Copies into a new case-insensitive set, so later changes to the caller's sequence do
            // not reach running ticks.
            _boostTargets = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Tick(object? _)
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            IReadOnlySet<string> guarded;
            IReadOnlySet<string> squelch;
            IReadOnlySet<string> boostTargets;
            // Copying all three references under one lock gives the whole tick a consistent set of
            // lists even if a setter runs midway.
            lock (_lock)
            {
                guarded = _guardedList;
                squelch = _squelchList;
                boostTargets = _boostTargets;
            }
            _visibleWindowPids = BuildVisibleWindowPidSet();

            // The foreground window's process counts as having a visible window even when
            // BuildVisibleWindowPidSet filtered its window out.
            int foregroundPid = 0;
            try
            {
                IntPtr fgHwnd = NativeMethods.GetForegroundWindow();
                if (fgHwnd != IntPtr.Zero)
                {
                    NativeMethods.GetWindowThreadProcessId(fgHwnd, out uint pid);
                    foregroundPid = (int)pid;
                }
            }
            catch { foregroundPid = 0; }

            var now = DateTimeOffset.UtcNow;
            int processorCount = Environment.ProcessorCount;
            var list = new List<ProcessSnapshot>();
            // _next holds readings from two ticks ago after the last swap, so it is cleared before
            // being refilled.
            _next.Clear();

            foreach (var proc in System.Diagnostics.Process.GetProcesses())
            {
                using (proc)
                {
                    try
                    {
                        int pid = proc.Id;
                        string name = proc.ProcessName;

                        TimeSpan cpuNow;
                        try
                        {
                            cpuNow = proc.TotalProcessorTime;
                        }
                        catch
                        {
                            cpuNow = TimeSpan.Zero;
                        }

                        double cpuPercent = 0;
                        // A pid seen for the first time has no baseline, so its CPU stays at 0 for
                        // this tick.
                        if (_prev.TryGetValue(pid, out var prev))
                        {
                            double elapsed = (now - prev.Stamp).TotalSeconds;
                            if (elapsed > 0)
                            {
                                // Example: 0.5 s of new CPU time over 1 s elapsed on 4 processors
                                // gives 0.5 / 1 / 4 * 100 = 12.5% of the whole machine.
                                cpuPercent = (cpuNow - prev.CpuTime).TotalSeconds / elapsed / processorCount * 100;
                            }
                            // A pid reused by a new process can have less CPU time than the stored
                            // baseline.
                            if (cpuPercent < 0) cpuPercent = 0;
                        }

                        ulong ioBytes = 0;
                        double diskBytesPerSec = 0;
                        try
                        {
                            if (NativeMethods.GetProcessIoCounters(proc.Handle, out var ioc))
                            {
                                // Only read and write transfer bytes are counted; other transfers
                                // are left out.
                                ioBytes = ioc.ReadTransferCount + ioc.WriteTransferCount;
                                if (prev != null)
                                {
                                    double ioElapsed = (now - prev.Stamp).TotalSeconds;
                                    if (ioElapsed > 0)
                                    {
                                        // The subtraction is done in double, so a smaller new
                                        // count gives a negative value that is clamped to 0 below
                                        // instead of wrapping around as ulong.
                                        diskBytesPerSec = ((double)ioBytes - prev.IoBytes) / ioElapsed;
                                    }
                                    if (diskBytesPerSec < 0) diskBytesPerSec = 0;
                                }
                            }
                        }
                        catch { }

                        long memory;
                        try
                        {
                            memory = proc.WorkingSet64;
                        }
                        catch
                        {
                            memory = 0;
                        }

                        // The empty string is cached as well, so a failed lookup is not retried
                        // for that pid.
                        if (!_publisherCache.TryGetValue(pid, out var publisher))
                        {
                            publisher = "";
                            try { publisher = proc.MainModule?.FileVersionInfo?.CompanyName ?? ""; }
                            catch { }
                            _publisherCache[pid] = publisher;
                        }

                        TimeSpan uptime = TimeSpan.Zero;
                        try
                        {
                            // StartTime is local time, so it is converted to UTC to match now.
                            var startTimeUtc = new DateTimeOffset(proc.StartTime.ToUniversalTime(), TimeSpan.Zero);
                            uptime = now - startTimeUtc;
                            // Clamped so that clock differences cannot produce a negative uptime.
                            if (uptime < TimeSpan.Zero) uptime = TimeSpan.Zero;
                        }
                        catch { }

                        string procPriority = "";
                        try { procPriority = proc.PriorityClass.ToString(); } catch { }

                        long affinityMask = 0;
                        try { affinityMask = proc.ProcessorAffinity.ToInt64(); } catch { }

                        // Any of three sources marks the process: the enumerated window set, the
                        // foreground window, or a non-zero main window handle.
                        bool hasVisibleWindow = _visibleWindowPids.Contains(pid) || pid == foregroundPid;
                        try
                        {
                            if (!hasVisibleWindow)
                                hasVisibleWindow = proc.MainWindowHandle != IntPtr.Zero;
                        }
                        catch { }

                        // Precedence runs Self, Guarded, Boosted, Squelched, Normal, so a name
                        // found in several lists takes the first match.
                        PpoStatus status;
                        if (IsSelfProcess(name)) status = PpoStatus.Self;
                        else if (guarded.Contains(name)) status = PpoStatus.Guarded;
                        else if (boostTargets.Contains(name)) status = PpoStatus.Boosted;
                        else if (squelch.Contains(name)) status = PpoStatus.Squelched;
                        else status = PpoStatus.Normal;

                        // Every entry shares the single now stamp taken before the loop, so the
                        // next tick measures one common elapsed time.
                        _next[pid] = new PrevEntry(cpuNow, ioBytes, now);
                        list.Add(new ProcessSnapshot
                        {
                            Pid = pid,
                            Name = name,
                            Publisher = publisher,
                            Status = status,
                            CpuPercent = Math.Round(cpuPercent, 1),
                            MemoryBytes = memory,
                            DiskBytesPerSec = diskBytesPerSec,
                            HasVisibleWindow = hasVisibleWindow,
                            Uptime = uptime,
                            ProcessPriority = procPriority,
                            AffinityMask = affinityMask
                        });
                    }
                    catch
                    {
                    }
                }
            }

            // Swapping the two dictionaries avoids allocation, and the old _prev is reused as next
            // tick's _next.
            var swap = _next;
            _next = _prev;
            _prev = swap;

            // Pruning runs only when the cache exceeds the live pid count by more than 128; with
            // 300 live pids it starts at 429 entries.
            if (_publisherCache.Count > _prev.Count + 128)
            {
                // ToArray copies the keys so entries can be removed while the loop runs.
                foreach (var pid in _publisherCache.Keys.ToArray())
                {
                    if (!_prev.ContainsKey(pid)) _publisherCache.Remove(pid);
                }
            }

            // Handlers run on the timer thread and receive a new array on each tick.
            SnapshotReady?.Invoke(this, list.ToArray());
        }
        catch { }
        finally { Volatile.Write(ref _ticking, 0); }
    }

    /// <summary>
    /// Collects the pids that own windows which are visible, have no owner window and have a
    /// non-empty title.
    /// </summary>
    private static HashSet<int> BuildVisibleWindowPidSet()
    {
        var pids = new HashSet<int>();
        try
        {
            NativeMethods.EnumWindows((hWnd, _) =>
            {
                try
                {
                    if (!NativeMethods.IsWindowVisible(hWnd)) return true;
                    // GW_OWNER returns the owner window, so a non-zero result means this window is
                    // owned by another one and is skipped.
                    if (NativeMethods.GetWindow(hWnd, GW_OWNER) != IntPtr.Zero) return true;
                    if (NativeMethods.GetWindowTextLengthW(hWnd) <= 0) return true;

                    NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
                    if (pid > 0) pids.Add((int)pid);
                }
                catch { }
                // Returning true continues the enumeration, and exceptions are caught so that one
                // window cannot end it.
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return pids;
    }

    public void Dispose()
    {
        // Disposing the timer does not wait for a tick that is already running, so one more
        // SnapshotReady can still be raised.
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
    }
}

using System;
using System.Diagnostics;
using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Process;

/// <summary>
/// Polls the currently focused process and raises an event when the foreground
/// window changes, so callers can boost/restore processes based on real user focus.
/// </summary>
public sealed class FocusBoostTracker : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private readonly object _lock = new();
    private string? _lastFocusedProcess;
    private bool _disposed;

    /// <summary>Raised when the focused process name changes (including null when something else is focused).</summary>
    public event EventHandler<string?>? FocusChanged;

    public string? CurrentFocusedProcess
    {
        get
        {
            lock (_lock)
                return _lastFocusedProcess;
        }
    }

    public FocusBoostTracker(TimeSpan pollInterval)
    {
        _timer = new System.Threading.Timer(Tick, null, TimeSpan.Zero, pollInterval);
    }

    private void Tick(object? _)
    {
        // The process lookup runs outside the lock, so a slow query does not block
        // CurrentFocusedProcess.
        var current = GetFocusedProcessName();
        bool changed;
        lock (_lock)
        {
            changed = !string.Equals(_lastFocusedProcess, current, StringComparison.OrdinalIgnoreCase);
            if (changed)
                _lastFocusedProcess = current;
        }
        // Raised outside the lock, only when the name changes, ignoring letter case.
        if (changed)
            FocusChanged?.Invoke(this, current);
    }

    /// <summary>
    /// Returns null when there is no foreground window, the id is 0, or the lookup fails. A change
    /// to null raises FocusChanged like any other change.
    /// </summary>
    private static string? GetFocusedProcessName()
    {
        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
                return null;

            // The thread id return value is discarded; only the process id is used.
            _ = NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0)
                return null;

            using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
            return proc.ProcessName;
        }
        catch
        {
            return null;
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

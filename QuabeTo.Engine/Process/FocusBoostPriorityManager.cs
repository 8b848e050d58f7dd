using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Process;

/// <summary>
/// Keeps only the currently detected target application at elevated priority.
/// All other processes are restored to their original priority class.
/// </summary>
public sealed class FocusBoostPriorityManager
{
    /// <summary>
    /// Maps each process id to the priority class it had before elevation, which RestoreAll puts
    /// back.
    /// </summary>
    private readonly Dictionary<int, ProcessPriorityClass> _elevated = new();
    private string? _activeFocus;

    public void ApplyFocusedProcess(string? processName)
    {
        // Repeating the current name, in any letter case, is a no-op and does not rescan
        // processes.
        if (string.Equals(_activeFocus, processName, StringComparison.OrdinalIgnoreCase))
            return;

        // Restore the previous target (or everything if cleared).
        RestoreAll();
        // Set after RestoreAll, because RestoreAll clears _activeFocus.
        _activeFocus = processName;

        if (string.IsNullOrWhiteSpace(processName))
            return;

        // Never elevate PPO's own processes.
        if (IsReservedPpoProcess(processName))
            return;

        // Record and elevate every matching instance.
        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            using (proc)
            {
                try
                {
                    if (!proc.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The original class is recorded before any change. Processes already at High
                    // are recorded too but left as they are.
                    _elevated[proc.Id] = proc.PriorityClass;
                    if (proc.PriorityClass != ProcessPriorityClass.High)
                        proc.PriorityClass = ProcessPriorityClass.High;
                }
                catch
                {
                    // Access denied for protected/system processes — safe to ignore.
                }
            }
        }
    }

    public void RestoreAll()
    {
        foreach (var (pid, originalClass) in _elevated.ToArray())
        {
            try
            {
                using var proc = System.Diagnostics.Process.GetProcessById(pid);
                if (proc.PriorityClass != originalClass)
                    proc.PriorityClass = originalClass;
            }
            catch
            {
                // Process closed or access denied — ignore
            }
        }

        _elevated.Clear();
        _activeFocus = null;
    }

    private static bool IsReservedPpoProcess(string processName)
    {
        // Matches by prefix, so any name starting with "PPO" or "QuabeTo" is excluded.
        return processName.StartsWith("PPO", StringComparison.OrdinalIgnoreCase) ||
               processName.StartsWith("QuabeTo", StringComparison.OrdinalIgnoreCase);
    }
}

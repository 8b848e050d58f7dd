/*
 * Changes process priority classes across all running processes. ElevateToHigh raises the named
 * processes to High. ShiftAll moves everything outside the safelist, focus and boosted set to a
 * target class, and RestoreAll returns every non-safelisted process to Normal. Each method
 * disposes every Process it enumerates, and processes already at the wanted class are left alone,
 * so the returned counts reflect only actual changes.
 */
using System.Diagnostics;
using System.Linq;

namespace QuabeTo.Engine.Process;

/// <summary>Thin wrapper around <see cref="System.Diagnostics.Process.PriorityClass"/>.</summary>
public static class PriorityShifter
{
    /// <summary>Sets the named processes to High priority.</summary>
    public static int ElevateToHigh(IReadOnlySet<string> processNames)
    {
        // An empty set returns 0 without enumerating processes.
        if (processNames.Count == 0) return 0;
        int count = 0;
        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            using (proc)
                try
                {
                    // Matching uses the set's own comparer, unlike the case-insensitive safelist
                    // checks in ShiftAll.
                    if (!processNames.Contains(proc.ProcessName)) continue;
                    if (proc.PriorityClass == ProcessPriorityClass.High) continue;
                    proc.PriorityClass = ProcessPriorityClass.High;
                    count++;
                }
                catch (Exception)
                {
                    // Processes that cannot be read or changed are skipped and not counted.
                    continue;
                }
        }
        return count;
    }
    /// <summary>
    /// Returns the number of processes actually moved to the target class. The safelist and focus
    /// name are compared case-insensitively, while the boosted set uses its own comparer.
    /// </summary>
    public static int ShiftAll(IReadOnlySet<string> safelist, string? focusProcessName,
        ProcessPriorityClass targetPriority, IReadOnlySet<string>? boostedProcesses = null)
    {
        int count = 0;
        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            using (proc)
            {
                if (safelist.Contains(proc.ProcessName, StringComparer.OrdinalIgnoreCase)) continue;
                if (focusProcessName is not null &&
                    proc.ProcessName.Equals(focusProcessName, StringComparison.OrdinalIgnoreCase)) continue;

                try
                {
                    if (boostedProcesses is not null && boostedProcesses.Contains(proc.ProcessName)) continue;
                    // Reading PriorityClass can throw for protected processes, and the catch below
                    // then skips them.
                    if (proc.PriorityClass == targetPriority) continue; // Already at target - skip.
                    proc.PriorityClass = targetPriority;
                    count++;
                }
                catch (Exception)
                {
                    // Protected process (DWM, AV, SYSTEM) - skip.
                    continue;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Attempts to restore priority for all processes back to Normal.
    /// </summary>
    public static void RestoreAll(IReadOnlySet<string> safelist)
    {
        // The focus and boosted processes are not excluded, so any that ElevateToHigh raised are
        // also brought back to Normal.
        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            using (proc)
            {
                if (safelist.Contains(proc.ProcessName, StringComparer.OrdinalIgnoreCase)) continue;
                try
                {
                    // Already-Normal processes are left untouched, which avoids a needless write.
                    if (proc.PriorityClass == ProcessPriorityClass.Normal) continue;
                    proc.PriorityClass = ProcessPriorityClass.Normal;
                }
                catch (Exception)
                {
                    // Protected process - skip.
                    continue;
                }
            }
        }
    }
}

/*
 * Sets the I/O priority of running processes through NtSetInformationProcess. ThrottleAll sets
 * VeryLow on every process outside the safelist, the focus name and the boosted set, and counts
 * the calls that succeed. RestoreAll sets Normal on every process outside the safelist, including
 * focus and boosted processes it never lowered. Processes whose handle cannot be obtained or that
 * exit mid-loop throw one of the filtered exceptions and are skipped.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Process;

/// <summary>Sets background-only I/O priority for non-safelisted processes.</summary>
public static class IoController
{
    /// <summary>Throttles I/O for every running process except safelist and focus.</summary>
    public static int ThrottleAll(IReadOnlySet<string> safelist, string? focusProcessName, IReadOnlySet<string>? boostedProcesses = null)
    {
        int count = 0;
        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            using (proc)
            {
                try
                {
                    // The LINQ Contains overload scans the set linearly and compares
                    // case-insensitively, whatever comparer the set was built with.
                    if (safelist.Contains(proc.ProcessName, StringComparer.OrdinalIgnoreCase))
                        continue;

                    if (focusProcessName is not null &&
                        proc.ProcessName.Equals(focusProcessName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // This uses the boosted set's own comparer, so whether case matters depends on
                    // how the caller built that set.
                    if (boostedProcesses is not null && boostedProcesses.Contains(proc.ProcessName))
                        continue;

                    // Reading Handle opens the process, and for processes that refuse access this
                    // throws before any call is made.
                    if (SetIoPriority(proc.Handle, NativeConstants.IoPriority.VeryLow))
                        count++;
                }
                catch (Exception ex) when (
                    ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Protected process (AV, DWM, SYSTEM) - skip silently.
                }
            }
        }
        // The count includes only calls that returned a success status, not every process visited.
        return count;
    }

    /// <summary>Restores normal I/O priority for every non-safelisted process.</summary>
    public static void RestoreAll(IReadOnlySet<string> safelist)
    {
        // Use NtSetInformationProcess to restore normal I/O priority.
        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            using (proc)
            {
                try
                {
                    if (safelist.Contains(proc.ProcessName, StringComparer.OrdinalIgnoreCase))
                        continue;

                    // A failed status is ignored here, so the caller cannot tell which processes
                    // were restored.
                    SetIoPriority(proc.Handle, NativeConstants.IoPriority.Normal);
                }
                catch (Exception ex) when (
                    ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Protected process - skip.
                }
            }
        }
    }

    private static bool SetIoPriority(nint handle, NativeConstants.IoPriority priority)
    {
        int priorityValue = (int)priority;
        // The priority is passed by reference as a 4-byte buffer, and the size argument must match
        // it.
        int status = NativeMethods.NtSetInformationProcess(
            handle,
            33, // ProcessIoPriority
            ref priorityValue,
            sizeof(int));
        // Any other status, such as access denied returned without an exception, counts as a
        // failure.
        return status == NativeConstants.STATUS_SUCCESS;
    }
}

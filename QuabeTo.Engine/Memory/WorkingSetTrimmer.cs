using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Memory;

/// <summary>Empties process working sets, so their pages move to the standby list.</summary>
internal static class WorkingSetTrimmer
{
    /// <summary>Empties one process's working set; false when it cannot be opened or trimmed.</summary>
    internal static bool TrimProcess(int pid)
    {
        var handle = NativeMethods.OpenProcess(
            NativeConstants.ProcessAccessFlags.SetQuota | NativeConstants.ProcessAccessFlags.QueryLimitedInformation,
            false,
            pid);
        if (handle == IntPtr.Zero)
            return false;

        try
        {
            // -1 for both sizes asks Windows to remove as many pages as possible.
            return NativeMethods.SetProcessWorkingSetSize(handle, -1, -1);
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Trims every process not named in the safelist and returns how many were trimmed. With
    /// options, it pauses after each trimmed process and after each batch of them.
    /// </summary>
    internal static int TrimAll(IReadOnlySet<string> safelist, MemoryOptimizationOptions? options)
    {
        int trimmed = 0;
        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            using (proc)
            {
                int pid;
                string name;
                try
                {
                    pid = proc.Id;
                    name = proc.ProcessName;
                }
                catch
                {
                    // Exited while enumerating.
                    continue;
                }

                if (safelist.Contains(name, StringComparer.OrdinalIgnoreCase) || !TrimProcess(pid))
                    continue;

                trimmed++;
                if (options is null)
                    continue;
                if (options.PerProcessDelayMs > 0)
                    Thread.Sleep(options.PerProcessDelayMs);
                if (options.Batch > 0 && trimmed % options.Batch == 0 && options.BatchDelayMs > 0)
                    Thread.Sleep(options.BatchDelayMs);
            }
        }
        return trimmed;
    }
}

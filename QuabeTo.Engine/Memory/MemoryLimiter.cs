/*
 * Caps one process's memory by creating an unnamed job object with a process memory limit and
 * assigning the process to it. Returns true only when every native step succeeds. Any failure or
 * exception yields false, and the handles and the unmanaged buffer are released on every path.
 */
using System.Runtime.InteropServices;
using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Memory;

internal static class MemoryLimiter
{
    internal static bool ApplyLimit(int pid, long limitBytes)
    {
        IntPtr hJob = IntPtr.Zero;
        IntPtr hProcess = IntPtr.Zero;

        try
        {
            hJob = NativeMethods.CreateJobObjectW(IntPtr.Zero, null);
            if (hJob == IntPtr.Zero)
                return false;

            var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
            info.BasicLimitInformation.LimitFlags = NativeConstants.JOB_OBJECT_LIMIT_PROCESS_MEMORY;
            info.ProcessMemoryLimit = (nuint)limitBytes;

            int infoSize = Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>();
            // The limit structure is copied to unmanaged memory for SetInformationJobObject and
            // freed in the inner finally, even on the early return below.
            IntPtr infoPtr = Marshal.AllocHGlobal(infoSize);
            try
            {
                Marshal.StructureToPtr(info, infoPtr, false);

                bool setOk = NativeMethods.SetInformationJobObject(
                    hJob,
                    NativeConstants.JobObjectExtendedLimitInformation,
                    infoPtr,
                    infoSize);

                if (!setOk)
                    return false;
            }
            finally
            {
                Marshal.FreeHGlobal(infoPtr);
            }

            // AssignProcessToJobObject needs SetQuota and Terminate access on the process.
            hProcess = NativeMethods.OpenProcess(
                NativeConstants.ProcessAccessFlags.SetQuota | NativeConstants.ProcessAccessFlags.Terminate,
                false,
                pid);

            if (hProcess == IntPtr.Zero)
                return false;

            // The limit takes effect only once the process is in the job, so this call's result is
            // the method's result.
            return NativeMethods.AssignProcessToJobObject(hJob, hProcess);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Both handles are closed; a job keeps its limit while a process is assigned to it.
            if (hProcess != IntPtr.Zero)
                NativeMethods.CloseHandle(hProcess);
            if (hJob != IntPtr.Zero)
                NativeMethods.CloseHandle(hJob);
        }
    }
}

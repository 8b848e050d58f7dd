using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Memory;

/// <summary>Purges the system standby list, which needs SeProfileSingleProcessPrivilege.</summary>
internal static class StandbyListPurger
{
    private const string ProfileSingleProcessPrivilege = "SeProfileSingleProcessPrivilege";

    /// <summary>Returns true only when Windows accepted the purge.</summary>
    internal static bool PurgeAggressive()
    {
        try
        {
            // A privilege that cannot be enabled makes the purge itself fail, so its result is not
            // checked separately.
            EnablePrivilege(ProfileSingleProcessPrivilege);
            int command = NativeConstants.MemoryPurgeStandbyList;
            return NativeMethods.NtSetSystemInformation(
                NativeConstants.SystemMemoryListInformation, ref command, sizeof(int)) == NativeConstants.STATUS_SUCCESS;
        }
        catch
        {
            return false;
        }
    }

    private static bool EnablePrivilege(string privilege)
    {
        if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(),
                NativeConstants.TOKEN_ADJUST_PRIVILEGES | NativeConstants.TOKEN_QUERY, out var token))
            return false;

        try
        {
            if (!NativeMethods.LookupPrivilegeValueW(null, privilege, out var luid))
                return false;

            var state = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = NativeConstants.SE_PRIVILEGE_ENABLED,
            };
            return NativeMethods.AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            NativeMethods.CloseHandle(token);
        }
    }
}

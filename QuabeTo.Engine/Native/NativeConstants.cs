namespace QuabeTo.Engine.Native;

internal static class NativeConstants
{
    internal const uint STATUS_SUCCESS = 0;
    internal const int SystemPoolTagInformation = 22;
    internal const int SystemMemoryListInformation = 80;
    internal const int MemoryPurgeStandbyList = 4;
    internal const int JobObjectExtendedLimitInformation = 9;
    internal const uint JOB_OBJECT_LIMIT_PROCESS_MEMORY = 0x00000100;
    internal const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    internal const uint TOKEN_QUERY = 0x0008;
    internal const uint SE_PRIVILEGE_ENABLED = 0x00000002;

    [Flags]
    internal enum ProcessAccessFlags : uint
    {
        Terminate = 0x0001,
        SetQuota = 0x0100,
        SetInformation = 0x0200,
        QueryInformation = 0x0400,
        QueryLimitedInformation = 0x1000,
    }

    /// <summary>Values of ProcessIoPriority for NtSetInformationProcess.</summary>
    internal enum IoPriority
    {
        VeryLow = 0,
        Low = 1,
        Normal = 2,
    }
}

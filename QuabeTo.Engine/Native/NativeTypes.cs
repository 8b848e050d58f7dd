/*
 * Sequential-layout structs that mirror Windows native records for interop: memory status, pool
 * tag usage, process I/O counters, job object limits, a LUID and a one-entry token privilege set.
 * Field order and field types set the marshaled layout, so reordering or resizing a field changes
 * what native calls read and write.
 */
using System;
using System.Runtime.InteropServices;

namespace QuabeTo.Engine.Native;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
internal struct MEMORYSTATUSEX
{
    /// <summary>
    /// Native code reads this as the structure's size, so it must be set through Init before the
    /// struct is passed in.
    /// </summary>
    internal uint dwLength;
    internal uint dwMemoryLoad;
    internal ulong ullTotalPhys;
    internal ulong ullAvailPhys;
    internal ulong ullTotalPageFile;
    internal ulong ullAvailPageFile;
    internal ulong ullTotalVirtual;
    internal ulong ullAvailVirtual;
    internal ulong ullAvailExtendedVirtual;

    /// <summary>
    /// Marshal.SizeOf gives the unmanaged size, including any padding the sequential layout adds.
    /// </summary>
    internal void Init() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>(); }
}

internal struct SYSTEM_POOLTAG
{
    /// <summary>
    /// Four one-byte characters packed with the first character in the lowest byte.
    /// </summary>
    internal uint Tag;
    internal uint PagedAllocs;
    internal uint PagedFrees;
    internal ulong PagedUsed;
    internal uint NonPagedAllocs;
    internal uint NonPagedFrees;
    internal ulong NonPagedUsed;

    internal string TagString
    {
        get
        {
            Span<char> chars = stackalloc char[4];
            // Example: Tag 0x20636241 gives 'A', 'b', 'c', ' ', and the trim below turns that into
            // "Abc".
            chars[0] = (char)(Tag & 0xFF);
            chars[1] = (char)((Tag >> 8) & 0xFF);
            chars[2] = (char)((Tag >> 16) & 0xFF);
            chars[3] = (char)((Tag >> 24) & 0xFF);
            // Trailing NULs and spaces are removed so that short tags compare as their visible
            // characters.
            return new string(chars).TrimEnd('\0', ' ');
        }
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct IO_COUNTERS
{
    internal ulong ReadOperationCount;
    internal ulong WriteOperationCount;
    internal ulong OtherOperationCount;
    internal ulong ReadTransferCount;
    internal ulong WriteTransferCount;
    internal ulong OtherTransferCount;
}

[StructLayout(LayoutKind.Sequential)]
internal struct JOBOBJECT_BASIC_LIMIT_INFORMATION
{
    internal long PerProcessUserTimeLimit;
    internal long PerJobUserTimeLimit;
    internal uint LimitFlags;
    /// <summary>
    /// nuint fields are pointer-sized, so this struct's size and offsets differ between 32-bit and
    /// 64-bit processes.
    /// </summary>
    internal nuint MinimumWorkingSetSize;
    internal nuint MaximumWorkingSetSize;
    internal uint ActiveProcessLimit;
    internal nuint Affinity;
    internal uint PriorityClass;
    internal uint SchedulingClass;
}

[StructLayout(LayoutKind.Sequential)]
internal struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
{
    internal JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
    internal IO_COUNTERS IoInfo;
    internal nuint ProcessMemoryLimit;
    internal nuint JobMemoryLimit;
    internal nuint PeakProcessMemoryUsed;
    internal nuint PeakJobMemoryUsed;
}

[StructLayout(LayoutKind.Sequential)]
internal struct LUID
{
    internal uint LowPart;
    internal int HighPart;
}

/// <summary>TOKEN_PRIVILEGES with room for exactly one privilege.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct TOKEN_PRIVILEGES
{
    /// <summary>
    /// Counts the LUID/Attributes pairs that follow, and this layout holds one.
    /// </summary>
    internal uint PrivilegeCount;
    internal LUID Luid;
    internal uint Attributes;
}

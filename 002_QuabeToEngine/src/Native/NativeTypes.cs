using System;
using System.Runtime.InteropServices;

namespace QuabeTo.Engine.Native;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
internal struct MEMORYSTATUSEX
{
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
    /// dwLength must hold the struct size before the structure is passed to the native call.
    /// </summary>
    internal void Init() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>(); }
}

internal struct SYSTEM_POOLTAG
{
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
            // The tag is four bytes in little-endian order, with the lowest byte as the first
            // character.
            Span<char> chars = stackalloc char[4];
            chars[0] = (char)(Tag & 0xFF);
            chars[1] = (char)((Tag >> 8) & 0xFF);
            chars[2] = (char)((Tag >> 16) & 0xFF);
            chars[3] = (char)((Tag >> 24) & 0xFF);
            // Trailing NULs and spaces pad tags shorter than four characters, so they are trimmed.
            return new string(chars).TrimEnd('\0', ' ');
        }
    }
}

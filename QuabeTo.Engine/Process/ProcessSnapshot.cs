/*
 * Holds one process's identity, status, resource usage and scheduling as an init-only record, so
 * snapshots are set once at creation and compare by value.
 */
using System;

namespace QuabeTo.Engine.Process;

/// <summary>
/// Single-process metadata: identification, lifecycle state, resource usage and scheduling.
/// </summary>
public sealed record ProcessSnapshot
{
    public int Pid { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null when not set, as do Publisher and
    /// ProcessPriority.
    /// </summary>
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public PpoStatus Status { get; init; }
    public double CpuPercent { get; init; }
    public long MemoryBytes { get; init; }
    public double DiskBytesPerSec { get; init; }  // I/O bytes/sec
    public bool HasVisibleWindow { get; init; }
    public TimeSpan Uptime { get; init; }
    public string ProcessPriority { get; init; } = "";
    public long AffinityMask { get; init; }
}

namespace QuabeTo.Engine.Memory;

/// <summary>
/// Immutable snapshot of a process's memory footprint at a single point in time.
/// </summary>
/// <param name="Pid">OS process id.</param>
/// <param name="Name">Process name.</param>
/// <param name="WorkingSetBytes">Resident set — pages currently in physical RAM.</param>
/// <param name="PrivateBytes">Bytes committed exclusively to this process.</param>
/// <param name="Timestamp">Capture time.</param>
public readonly record struct ProcessMemorySnapshot(
    int Pid,
    string Name,
    long WorkingSetBytes,
    long PrivateBytes,
    DateTimeOffset Timestamp);

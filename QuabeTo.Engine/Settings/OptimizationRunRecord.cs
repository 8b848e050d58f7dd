namespace QuabeTo.Engine.Settings;

/// <summary>
/// Immutable record of a single optimization run, with the profile used, the number of processes
/// trimmed, whether standby memory was purged and how much RAM was freed.
/// </summary>
public sealed record OptimizationRunRecord(
    string   Profile,
    DateTime Timestamp,
    int      ProcessesTrimmed,
    bool     StandbyPurged,
    double   RamFreedMb,
    bool     IsFocusTriggered = false);

namespace QuabeTo.Engine.Profiles;

/// <summary>
/// Summary of a completed optimization cycle.
/// </summary>
/// <param name="Profile">The profile that was active when the cycle ran.</param>
/// <param name="ProcessesTrimmed">Number of processes that were trimmed.</param>
/// <param name="StandbyPurged">True if the standby list was purged.</param>
/// <param name="RamFreedMb">Estimated MB of memory freed this cycle.</param>
/// <param name="IsAutoBoostTriggered">True when auto-boost targets were running during the cycle.</param>
public sealed record OptimizationEvent(
    ProfileMode Profile,
    int ProcessesTrimmed,
    bool StandbyPurged,
    double RamFreedMb,
    bool IsAutoBoostTriggered = false);

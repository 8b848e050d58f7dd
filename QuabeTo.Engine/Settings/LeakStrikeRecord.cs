namespace QuabeTo.Engine.Settings;

/// <summary>
/// Immutable record of a process flagged by leak detection, with its strike count, the time of
/// its last strike and the action taken.
/// </summary>
public sealed record LeakStrikeRecord(
    string   ProcessName,
    int      Pid,
    int      StrikeCount,
    DateTime LastStrikeUtc,
    string   ActionTaken);

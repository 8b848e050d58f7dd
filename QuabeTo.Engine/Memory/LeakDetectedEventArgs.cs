namespace QuabeTo.Engine.Memory;

/// <summary>
/// Raised when a process's private bytes grow steadily across the <see cref="LeakTracker"/>
/// window by at least the sensitivity's growth threshold. The verdict is Suspected, or Confirmed
/// when the growth went on after a trim; the strike, the action taken and any memory cap come
/// with it.
/// </summary>
public sealed record LeakDetectedEventArgs(
    string ProcessName,
    int Pid,
    LeakVerdict Verdict,
    long GrowthBytes,
    int StrikeCount,
    string ActionTaken,
    bool WasKilled = false,
    long MemoryLimitBytes = 0);

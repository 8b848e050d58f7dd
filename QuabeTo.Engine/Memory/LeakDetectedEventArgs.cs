using System.Collections.Concurrent;

namespace QuabeTo.Engine.Memory;

/// <summary>
/// Fires when a process's private working set grows monotonically across every
/// sample in a rolling <see cref="LeakDetector.WindowSize"/>-sample window and the
/// cumulative growth exceeds <c>LeakMinGrowthBytes</c>. Emitted verdict is
/// <c>Inferred</c> because working set is a proxy for leak behaviour and can wax
/// and wane with normal pagein/page-out.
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

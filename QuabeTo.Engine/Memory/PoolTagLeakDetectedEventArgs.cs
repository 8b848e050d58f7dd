namespace QuabeTo.Engine.Memory;

/// <summary>
/// Raised when a kernel pool tag kept growing on consecutive <see cref="PoolTagTracker"/> ticks
/// by at least the sensitivity's growth threshold, with at least three allocations per free. The
/// verdict is the tracker's, or Confirmed at ten or more allocations per free.
/// </summary>
public sealed record PoolTagLeakDetectedEventArgs(
    string Tag,
    LeakVerdict Verdict,
    long DeltaBytes,
    uint DeltaAllocs,
    uint DeltaFrees);

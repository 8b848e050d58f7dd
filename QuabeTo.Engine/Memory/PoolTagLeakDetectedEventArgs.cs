namespace QuabeTo.Engine.Memory;

/// <summary>
/// Fires when a pool tag's outstanding bytes grow strictly monotonically across
/// every sample in a rolling <see cref="PoolTagMonitor.WindowSize"/>-sample window
/// and the cumulative growth exceeds <see cref="PoolTagMonitor.MinGrowthBytes"/>.
/// Strongest signal the engine has — this is a direct kernel pool leak, not a
/// heuristic. Verdict is always <c>Confirmed</c>.
/// </summary>
public sealed record PoolTagLeakDetectedEventArgs(
    string Tag,
    LeakVerdict Verdict,
    long DeltaBytes,
    uint DeltaAllocs,
    uint DeltaFrees);

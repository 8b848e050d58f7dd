namespace QuabeTo.Engine.Memory;

/// <summary>
///     Snapshot of one pool tag from SystemPoolTagInformation.
/// </summary>
public readonly record struct PoolTagSnapshot(
    string Tag,
    uint PagedAllocs,
    uint PagedFrees,
    ulong PagedUsed,
    uint NonPagedAllocs,
    uint NonPagedFrees,
    ulong NonPagedUsed);

/// <summary>
///     Aggregate delta analysis for one pool tag across two snapshots.
/// </summary>
public sealed record PoolTagLeakEvaluation(
    string Tag,
    long DeltaBytes,
    uint DeltaAllocs,
    uint DeltaFrees,
    LeakVerdict Verdict);

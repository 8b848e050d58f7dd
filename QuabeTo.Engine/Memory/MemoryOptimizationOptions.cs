namespace QuabeTo.Engine.Memory;

/// <summary>Tuning knobs for process working-set trimming.</summary>
public sealed record MemoryOptimizationOptions(
    int Batch,
    int PerProcessDelayMs,
    int BatchDelayMs);

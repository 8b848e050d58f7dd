namespace QuabeTo.Engine.Memory;

/// <summary>Tuning knobs for process working-set trimming.</summary>
public sealed record MemoryOptimizationOptions(
    int MaxProcessesPerRun,
    int BatchSize,
    int YieldDelayMs);

namespace QuabeTo.Engine.Memory;

/// <summary>Outcome of one memory optimization pass.</summary>
public readonly record struct MemoryOptimizationResult(int ProcessesTrimmed, bool StandbyPurged);

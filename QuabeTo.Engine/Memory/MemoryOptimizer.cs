namespace QuabeTo.Engine.Memory;

/// <summary>
/// Central coordinator for memory optimization that applies working-set trimming and optional standby-list purging based on the specified level.
/// </summary>
/// <param name="safelist">A read-only set of process names to exclude from memory optimization operations.</param>
public sealed class MemoryOptimizer(IReadOnlySet<string> safelist)
{
    private readonly IReadOnlySet<string> _safelist = safelist;

    /// <summary>
    /// Applies light memory optimization by trimming process working sets.
    /// </summary>
    /// <param name="options">Configuration options for memory optimization, or null to use defaults.</param>
    /// <returns>A <see cref="MemoryOptimizationResult"/> containing the number of processes trimmed and whether standby-list purging was performed.</returns>
    /// <remarks>Does not perform standby-list purging.</remarks>
    public MemoryOptimizationResult OptimizeLight(MemoryOptimizationOptions? options = null)
    {
        // Processes named in the safelist are skipped.
        int trimmed = WorkingSetTrimmer.TrimAll(_safelist, options);
        return new MemoryOptimizationResult(trimmed, false);
    }

    /// <summary>
    /// Applies aggressive memory optimization by trimming process working sets and purging standby lists.
    /// </summary>
    /// <param name="options">Configuration options for memory optimization, or null to use defaults.</param>
    /// <returns>A <see cref="MemoryOptimizationResult"/> containing the number of processes trimmed and whether standby-list purging succeeded.</returns>
    public MemoryOptimizationResult OptimizeAggressive(MemoryOptimizationOptions? options = null)
    {
        int trimmed = WorkingSetTrimmer.TrimAll(_safelist, options);
        // Trimming runs before the standby purge, so pages freed by the trim are then dropped from
        // the standby list.
        bool purged = StandbyListPurger.PurgeAggressive();
        return new MemoryOptimizationResult(trimmed, purged);
    }
}

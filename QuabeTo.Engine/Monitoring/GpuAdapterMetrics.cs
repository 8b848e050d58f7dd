/*
 * Immutable record of one GPU adapter's utilization plus used and total dedicated and shared
 * memory.
 */
namespace QuabeTo.Engine.Monitoring;

/// <summary>Per-adapter GPU metrics snapshot (D3D /process Performance Counters).</summary>
public sealed record GpuAdapterMetrics
{
    /// <summary>
    /// Empty by default rather than null, as is Name.
    /// </summary>
    public string CounterKey { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsIntegrated { get; init; }
    public double UtilizationPercent { get; init; }
    public double DedicatedUsedMb { get; init; }
    public double DedicatedTotalMb { get; init; }
    public double SharedUsedMb { get; init; }
    public double SharedTotalMb { get; init; }
}

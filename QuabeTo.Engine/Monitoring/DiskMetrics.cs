/*
 * Immutable record of one disk's read and write rates and active percentage for one snapshot.
 */
namespace QuabeTo.Engine.Monitoring;

/// <summary>Per-disk I/O snapshot.</summary>
public sealed record DiskMetrics
{
    public string Name { get; init; } = "";
    public double ReadBytesPerSec { get; init; }
    public double WriteBytesPerSec { get; init; }
    public double ActivePercent { get; init; }
}

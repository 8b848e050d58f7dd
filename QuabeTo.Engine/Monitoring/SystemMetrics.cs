namespace QuabeTo.Engine.Monitoring;

/// <summary>
/// Hardware-identity info for an installed RAM module.
/// </summary>
public sealed record RamHardwareInfo
{
    /// <summary>
    /// SystemMetrics.RamHardware is nullable, so these values exist only when module info was
    /// provided.
    /// </summary>
    public double InstalledGb { get; init; }
    public int    SpeedMHz    { get; init; }
    public string MemoryType  { get; init; } = "";  // "DDR4" / "DDR5" / etc.
    public int    Slots       { get; init; }        // populated slots, 0 = unknown
}

/// <summary>
/// Hardware-identity info for a GPU adapter — name, dedicated VRAM budget, and
/// installed driver version/date.
/// </summary>
public sealed record GpuHardwareInfo
{
    public string Name           { get; init; } = "";
    /// <summary>
    /// In MB, unlike RamHardwareInfo.InstalledGb, which is in GB.
    /// </summary>
    public double DedicatedRamMb { get; init; }
    /// <summary>
    /// Defaults to "" rather than null, so an unreported driver version reads as empty.
    /// </summary>
    public string DriverVersion  { get; init; } = "";
    public string DriverDate     { get; init; } = "";
}

/// <summary>
/// Immutable snapshot of system metrics at a point in time.
/// </summary>
public sealed record SystemMetrics
{
    public double   CpuPercent         { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two snapshots with identical per-core
    /// values are unequal unless they share one array. It defaults to empty, not null, when no
    /// per-core data is set.
    /// </summary>
    public double[] CpuPerCore         { get; init; } = [];
    /// <summary>
    /// Nothing here ties this to RamUsedGb and RamTotalGb; each value is stored as the producer
    /// sets it.
    /// </summary>
    public double   RamPercent         { get; init; }
    public double   RamUsedGb          { get; init; }
    public double   RamTotalGb         { get; init; }

    /// <summary>Physical RAM breakdown — installed/modified/standby/free.</summary>
    public double   RamInstalledGb     { get; init; }
    /// <summary>Modified page list size in MB (dirty pages awaiting paging).</summary>
    public double   RamModifiedMb      { get; init; }
    /// <summary>Standby list size in MB (cached pages, first to be reclaimed).</summary>
    public double   RamStandbyMb       { get; init; }
    /// <summary>Free list plus zero list in MB (immediately available).</summary>
    public double   RamFreeMb          { get; init; }

    /// <summary>Commit charge — Committed Bytes / CommitLimit — in GB.</summary>
    public double   CommittedGb        { get; init; }
    /// <summary>System cache size in MB.</summary>
    public double   CachedMb           { get; init; }

    /// <summary>Bytes read per second across all logical disks.</summary>
    public double   DiskReadBytesPerSec  { get; init; }
    /// <summary>Bytes written per second across all logical disks.</summary>
    public double   DiskWriteBytesPerSec { get; init; }
    /// <summary>Percent of time any disk was busy servicing I/O, 0-100.</summary>
    public double   DiskActivePercent    { get; init; }

    /// <summary>Bytes sent per second across all network adapters.</summary>
    public double   NetSendBytesPerSec   { get; init; }
    /// <summary>Bytes received per second across all network adapters.</summary>
    public double   NetRecvBytesPerSec   { get; init; }

    /// <summary>
    /// Left unset, this is DateTimeOffset.MinValue, which sorts before every real snapshot.
    /// </summary>
    public DateTimeOffset Timestamp    { get; init; }
    /// <summary>
    /// As with CpuPerCore, record equality compares this array by reference, and a with-expression
    /// copy shares the same array.
    /// </summary>
    public DiskMetrics[] Disks         { get; init; } = [];

    /// <summary>GPU 3D utilization, 0-100. 0 when no GPU counters available.</summary>
    public double   GpuPercent         { get; init; }
    /// <summary>Dedicated (real) VRAM used on the primary GPU, in MB.</summary>
    public double   VramUsedMb         { get; init; }
    /// <summary>Dedicated VRAM budget on the primary GPU, in MB.</summary>
    public double   VramTotalMb        { get; init; }
    /// <summary>System RAM used by GPU shared memory (aperture), in MB.</summary>
    public double   SharedVramUsedMb   { get; init; }
    /// <summary>System RAM budget available as GPU shared memory, in MB.</summary>
    public double   SharedVramTotalMb  { get; init; }
    /// <summary>Per-adapter GPU metrics (multi-GPU systems).</summary>
    public GpuAdapterMetrics[] GpuAdapters { get; init; } = [];

    /// <summary>CPU package temperature in Celsius, or NaN if unavailable.</summary>
    public double   CpuTempC           { get; init; } = double.NaN;
    /// <summary>GPU die temperature in Celsius of the primary adapter, or NaN.</summary>
    public double   GpuTempC           { get; init; } = double.NaN;

    // Identity (hardware info, not runtime metrics).
    /// <summary>Installed RAM module info (speed, type, slots, total).</summary>
    public RamHardwareInfo?   RamHardware        { get; init; }
    /// <summary>Installed GPU adapter info (driver version, dedicated budget).</summary>
    public GpuHardwareInfo[]  GpuHardware        { get; init; } = [];
    /// <summary>CPU model string, e.g. "AMD Ryzen 9 7950X 16-Core Processor".</summary>
    public string             CpuName            { get; init; } = "";
    /// <summary>Name of the primary (first enabled IPv4) network adapter.</summary>
    public string             NetworkAdapterName { get; init; } = "";
}

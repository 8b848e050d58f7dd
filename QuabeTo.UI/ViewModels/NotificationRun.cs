namespace QuabeTo.UI.ViewModels;

/// <summary>
/// Immutable record representing a single optimization run result.
/// </summary>
public sealed record NotificationRun(
    string Timestamp,
    string Date,
    int CpuOptimizedProcesses,
    int ProcessesTrimmed,
    bool StandbyPurged,
    double RamFreedMb)
{
    /// <summary>Combined display string for Date · Timestamp.</summary>
    public string DateTimestampText => $"{Date} · {Timestamp}";

    /// <summary>Formatted RAM freed string (e.g. "512 MB" or "1.2 GB").</summary>
    public string RamFreedText =>
        RamFreedMb >= 1024 ? $"{RamFreedMb / 1024:F1} GB" : $"{RamFreedMb:F0} MB";

    /// <summary>Formatted CPU optimized string (e.g. "CPU: 3 procs").</summary>
    public string CpuOptimizedText =>
        CpuOptimizedProcesses == 1 ? "CPU: 1 proc" : $"CPU: {CpuOptimizedProcesses} procs";
}

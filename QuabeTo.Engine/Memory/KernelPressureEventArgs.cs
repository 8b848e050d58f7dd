namespace QuabeTo.Engine.Memory;

/// <summary>
/// Fires on every crossing of the kernel-overhead high-water threshold (rising and
/// falling edges). A falling edge is the side-effect of an auto-purge having
/// succeeded, so <see cref="AutoPurged"/> will be true in that case.
/// </summary>
public sealed record KernelPressureEventArgs(
    double KernelOverheadMb,
    bool IsRising,
    bool AutoPurged);

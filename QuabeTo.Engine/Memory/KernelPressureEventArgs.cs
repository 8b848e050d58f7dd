namespace QuabeTo.Engine.Memory;

/// <summary>
/// Raised when the memory held outside all user-mode working sets rose by more than 20 MB since
/// the previous scan. <see cref="AutoPurged"/> is true when the standby list was then purged.
/// </summary>
public sealed record KernelPressureEventArgs(
    double KernelOverheadMb,
    bool IsRising,
    bool AutoPurged);

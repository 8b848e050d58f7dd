using System.Collections.Generic;

namespace QuabeTo.Engine.Process;

/// <summary>
/// Describes which high-priority target processes are currently running.
/// </summary>
/// <param name="RunningTargets">Names of target processes found running.</param>
/// <param name="AnyTargetRunning">True when at least one target process is running.</param>
public sealed record AutoBoostChangedEventArgs(
    IReadOnlySet<string> RunningTargets,
    bool AnyTargetRunning);

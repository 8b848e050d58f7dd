namespace QuabeTo.Engine.Memory;

/// <summary>
/// Outcome of a leak evaluation for a single process.
/// </summary>
/// <param name="Pid">Process id that was evaluated.</param>
/// <param name="ProcessName">Process name.</param>
/// <param name="Verdict">Leak verdict for this process.</param>
/// <param name="GrowthBytes">Observed memory growth in bytes.</param>
public sealed record LeakEvaluation(
    int Pid,
    string ProcessName,
    LeakVerdict Verdict,
    long GrowthBytes);

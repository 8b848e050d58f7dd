namespace QuabeTo.Engine.Memory;

/// <summary>
/// Observing collects samples; TrimTesting waits one sample after a trim to see whether private
/// bytes keep rising.
/// </summary>
internal enum ProcessTrackingPhase
{
    Observing,
    TrimTesting,
}

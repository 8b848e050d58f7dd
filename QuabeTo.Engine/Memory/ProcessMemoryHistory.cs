/*
 * Holds one process's oldest-first snapshot window, plus the trim-testing phase and baseline that
 * LeakTracker reads and sets.
 */
namespace QuabeTo.Engine.Memory;

internal sealed class ProcessMemoryHistory
{
    private readonly List<ProcessMemorySnapshot> _samples = [];

    internal ProcessMemoryHistory(int pid, string name)
    {
        Pid = pid;
        Name = name;
    }

    internal int Pid { get; }
    internal string Name { get; }
    internal ProcessTrackingPhase Phase { get; set; } = ProcessTrackingPhase.Observing;
    internal long PostTrimPrivateBytes { get; set; }
    internal IReadOnlyList<ProcessMemorySnapshot> Samples => _samples;

    internal void Add(ProcessMemorySnapshot snap, int maxSamples)
    {
        _samples.Add(snap);
        // Drops the oldest entries until at most maxSamples remain, so a smaller maxSamples
        // shrinks the window at once.
        while (_samples.Count > maxSamples)
            _samples.RemoveAt(0);
    }

    internal void Clear()
    {
        _samples.Clear();
        Phase = ProcessTrackingPhase.Observing;
    }
}

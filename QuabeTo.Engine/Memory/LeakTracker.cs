/*
 * Tracks each process's private bytes over repeated Evaluate calls in a per-pid rolling window.
 * Analyse flags a steady climb as Suspected. The process is then trimmed, and on its next snapshot
 * it is confirmed as leaking if private bytes stay above the trim-time value, or given a fresh
 * window if not. Pids missing from a call lose their history.
 */
namespace QuabeTo.Engine.Memory;

public sealed class LeakTracker
{
    private readonly Dictionary<int, ProcessMemoryHistory> _histories = new();

    public IReadOnlyList<LeakEvaluation> Evaluate(
        IReadOnlyList<ProcessMemorySnapshot> snapshots,
        long growthThresholdBytes,
        int maxSamples)
    {
        var activePids = new HashSet<int>();
        var evaluations = new List<LeakEvaluation>();

        foreach (var snap in snapshots)
        {
            activePids.Add(snap.Pid);

            if (!_histories.TryGetValue(snap.Pid, out var history))
            {
                history = new ProcessMemoryHistory(snap.Pid, snap.Name);
                _histories[snap.Pid] = history;
            }

            history.Add(snap, maxSamples);

            if (history.Phase == ProcessTrackingPhase.TrimTesting)
            {
                // Compared against the private bytes of the snapshot on which the trim was
                // requested, not against a fresh post-trim reading.
                var growthStillPresent = snap.PrivateBytes - history.PostTrimPrivateBytes;

                if (growthStillPresent > 0)
                {
                    var evidence = history.Samples[^1].PrivateBytes - history.Samples[0].PrivateBytes;
                    evaluations.Add(new LeakEvaluation(
                        snap.Pid, snap.Name,
                        LeakVerdict.Confirmed, evidence));
                    // Samples are kept, so the next call analyses the full window again right
                    // away.
                    history.Phase = ProcessTrackingPhase.Observing;
                }
                else
                {
                    // Clear also resets Phase to Observing, and the window restarts from this
                    // snapshot alone.
                    history.Clear();
                    history.Add(snap, maxSamples);
                }

                continue;
            }

            var verdict = Analyse(history, growthThresholdBytes, maxSamples);

            if (verdict == LeakVerdict.Suspected)
            {
                // After a successful trim nothing is reported this call; the verdict waits for
                // this pid's next snapshot.
                if (WorkingSetTrimmer.TrimProcess(snap.Pid))
                {
                    history.Phase = ProcessTrackingPhase.TrimTesting;
                    history.PostTrimPrivateBytes = snap.PrivateBytes;
                }
                else
                {
                    // With no trim to test, the suspicion is reported directly, along with the
                    // window's total growth.
                    var evidence = history.Samples[^1].PrivateBytes - history.Samples[0].PrivateBytes;
                    evaluations.Add(new LeakEvaluation(
                        snap.Pid, snap.Name,
                        verdict, evidence));
                }
            }
        }

        // ToList copies the keys first, because removing entries while enumerating Keys would
        // throw.
        _histories.Keys
            .Where(pid => !activePids.Contains(pid))
            .ToList()
            .ForEach(pid => _histories.Remove(pid));

        return evaluations;
    }

    public void Reset() => _histories.Clear();

    private static LeakVerdict Analyse(
        ProcessMemoryHistory history,
        long growthThresholdBytes,
        int requiredSamples)
    {
        var samples = history.Samples;
        // Needs at least 80% of a full window: with maxSamples 10, fewer than 8 samples gives
        // Normal.
        if (samples.Count < requiredSamples * 0.8)
            return LeakVerdict.Normal;

        var first = samples[0].PrivateBytes;
        var last = samples[^1].PrivateBytes;
        var totalGrowth = last - first;

        if (totalGrowth < growthThresholdBytes)
            return LeakVerdict.Normal;

        const long noiseFloor = 2L * 1024 * 1024;
        for (var i = 1; i < samples.Count; i++)
        {
            // Any drop of more than 2 MiB between neighbouring samples returns Normal.
            if (samples[i].PrivateBytes < samples[i - 1].PrivateBytes - noiseFloor)
                return LeakVerdict.Normal;
        }

        var midpoint = samples.Count / 2;
        var firstHalfGrowth = samples[midpoint].PrivateBytes - first;
        // Growth must not be back-loaded: with 10 samples the midpoint is 5, so if total growth is
        // 100 MB, samples[5] must be at least 30 MB above the first.
        if (firstHalfGrowth < totalGrowth * 0.3)
            return LeakVerdict.Normal;

        return LeakVerdict.Suspected;
    }
}

/*
 * Watches kernel pool tags for steady growth between calls to Evaluate. Each call reads all tags
 * through NtQuerySystemInformation and compares them with the previous call's snapshot. It counts
 * consecutive calls in which a tag's outstanding allocations rise and its used bytes grow by at
 * least 64 KiB: 3 such calls give Suspected, and 6 give Confirmed. A call without that growth
 * wipes the tag's streak and totals. The first call, and any tag new since the last call, only
 * sets the baseline.
 */
using System.Runtime.InteropServices;
using QuabeTo.Engine.Native;

namespace QuabeTo.Engine.Memory;

public sealed class PoolTagTracker
{
    private const int SuspectedThreshold = 3;
    private const int ConfirmedThreshold = 6;
    private const long MinGrowthBytesPerTick = 65536;

    /// <summary>
    /// Replaced by each call's query result, so deltas are always taken between consecutive calls.
    /// </summary>
    private Dictionary<string, PoolTagSnapshot> _previousSnapshot = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _consecutiveGrowthCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-tag totals, summed only over the current growth streak and removed together with the
    /// streak count.
    /// </summary>
    private readonly Dictionary<string, long> _cumulativeGrowthBytes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, uint> _cumulativeAllocs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, uint> _cumulativeFrees = new(StringComparer.Ordinal);

    public IReadOnlyList<PoolTagLeakEvaluation> Evaluate()
    {
        var current = QueryPoolTags();
        if (current.Count == 0)
        {
            // A failed or empty query drops the baseline, so the next successful call only records
            // tags and reports nothing. Streak counters survive this.
            _previousSnapshot = new Dictionary<string, PoolTagSnapshot>();
            return Array.Empty<PoolTagLeakEvaluation>();
        }

        var evaluations = new List<PoolTagLeakEvaluation>();

        foreach (var (tag, snap) in current)
        {
            if (!_previousSnapshot.TryGetValue(tag, out var prev))
                continue;

            // Outstanding allocations are allocs minus frees: prev 100 - 40 = 60 and current 150 -
            // 80 = 70 means the paged side is growing.
            long prevPaged = prev.PagedAllocs - prev.PagedFrees;
            long currPaged = snap.PagedAllocs - snap.PagedFrees;
            long prevNonPaged = prev.NonPagedAllocs - prev.NonPagedFrees;
            long currNonPaged = snap.NonPagedAllocs - snap.NonPagedFrees;

            bool pagedGrowing = currPaged > prevPaged;
            bool nonPagedGrowing = currNonPaged > prevNonPaged;
            long growthBytes = (long)(snap.PagedUsed - prev.PagedUsed + snap.NonPagedUsed - prev.NonPagedUsed);

            if ((pagedGrowing || nonPagedGrowing) && growthBytes >= MinGrowthBytesPerTick)
            {
                _consecutiveGrowthCounts.TryGetValue(tag, out var count);
                count++;
                _consecutiveGrowthCounts[tag] = count;

                uint allocs = (snap.PagedAllocs + snap.NonPagedAllocs) - (prev.PagedAllocs + prev.NonPagedAllocs);
                uint frees = (snap.PagedFrees + snap.NonPagedFrees) - (prev.PagedFrees + prev.NonPagedFrees);

                _cumulativeGrowthBytes.TryGetValue(tag, out var cumGrowth);
                cumGrowth += growthBytes;
                _cumulativeGrowthBytes[tag] = cumGrowth;

                _cumulativeAllocs.TryGetValue(tag, out var cumAllocs);
                cumAllocs += allocs;
                _cumulativeAllocs[tag] = cumAllocs;

                _cumulativeFrees.TryGetValue(tag, out var cumFrees);
                cumFrees += frees;
                _cumulativeFrees[tag] = cumFrees;

                // With a streak count of 1 or 2 the tag is still Normal and not reported, though
                // its totals keep accumulating.
                var verdict = count >= ConfirmedThreshold ? LeakVerdict.Confirmed
                            : count >= SuspectedThreshold ? LeakVerdict.Suspected
                            : LeakVerdict.Normal;

                if (verdict != LeakVerdict.Normal)
                {
                    evaluations.Add(new PoolTagLeakEvaluation(
                        tag,
                        cumGrowth,
                        cumAllocs,
                        cumFrees,
                        verdict));
                }
            }
            else
            {
                // Removing rather than zeroing keeps these dictionaries limited to tags currently
                // on a streak.
                _consecutiveGrowthCounts.Remove(tag);
                _cumulativeGrowthBytes.Remove(tag);
                _cumulativeAllocs.Remove(tag);
                _cumulativeFrees.Remove(tag);
            }
        }

        _previousSnapshot = current;
        return evaluations;
    }

    public void Reset()
    {
        _previousSnapshot.Clear();
        _consecutiveGrowthCounts.Clear();
        _cumulativeGrowthBytes.Clear();
        _cumulativeAllocs.Clear();
        _cumulativeFrees.Clear();
    }

    private static Dictionary<string, PoolTagSnapshot> QueryPoolTags()
    {
        // Starts at 256 KiB and makes at most four attempts; if the size still mismatches on the
        // fourth, an empty result is returned.
        int size = 256 * 1024;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                uint status = NativeMethods.NtQuerySystemInformation(
                    NativeConstants.SystemPoolTagInformation,
                    buffer,
                    size,
                    out int returnLength);

                // STATUS_INFO_LENGTH_MISMATCH
                if (status == 0xC0000004)
                {
                    // Grows to the size the call reported plus 4096 bytes of slack, in case the
                    // list grows before the retry.
                    size = returnLength + 4096;
                    continue;
                }

                if (status != NativeConstants.STATUS_SUCCESS)
                    return new Dictionary<string, PoolTagSnapshot>();

                int count = Marshal.ReadInt32(buffer);
                if (count <= 0)
                    return new Dictionary<string, PoolTagSnapshot>();

                int entrySize = Marshal.SizeOf<SYSTEM_POOLTAG>();
                int offset = IntPtr.Size; // skip the count field (ULONG, 4 bytes + padding to pointer alignment)
                var result = new Dictionary<string, PoolTagSnapshot>(capacity: count, comparer: StringComparer.Ordinal);

                for (int i = 0; i < count; i++)
                {
                    var entry = Marshal.PtrToStructure<SYSTEM_POOLTAG>(buffer + offset);
                    string tag = entry.TagString;
                    // A tag that appears twice keeps its later entry.
                    result[tag] = new PoolTagSnapshot(
                        Tag: tag,
                        PagedAllocs: entry.PagedAllocs,
                        PagedFrees: entry.PagedFrees,
                        PagedUsed: entry.PagedUsed,
                        NonPagedAllocs: entry.NonPagedAllocs,
                        NonPagedFrees: entry.NonPagedFrees,
                        NonPagedUsed: entry.NonPagedUsed);
                    offset += entrySize;
                }

                return result;
            }
            finally
            {
                // Runs on every path, including the retry continue, so each attempt's buffer is
                // freed before the next is allocated.
                Marshal.FreeHGlobal(buffer);
            }
        }

        return new Dictionary<string, PoolTagSnapshot>();
    }
}

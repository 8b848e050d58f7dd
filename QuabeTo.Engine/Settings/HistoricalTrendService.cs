using System.Text.Json;

namespace QuabeTo.Engine.Settings
{
    /// <summary>
    /// Persists lightweight 5-minute health snapshots to a JSON file and provides
    /// trend analysis over the recorded data.
    /// Data is rolling 7-day (max ~2 016 entries).
    /// </summary>
    public static class HistoricalTrendService
    {
        // ── Persistence ────────────────────────────────────────────────────────

        private static readonly string DirPath  = AppDataPathResolver.GetDataDirectory();
        /// <summary>
        /// Shared with InstallerUpdatePreferenceService, which may delete this same file name
        /// before the first load.
        /// </summary>
        private static readonly string FilePath = Path.Combine(DirPath, "historical-trends.json");
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private static readonly object LockObj = new();

        // In-memory cache so we don't load the file on every call.
        private static List<TrendSnapshot>? _cache;

        // ── Record ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Appends a snapshot to the in-memory cache only if at least 5 minutes have
        /// elapsed since the last entry, then schedules a debounced disk write.
        /// </summary>
        public static void RecordSnapshot(double cpuPercent, double ramPercent, int healthScore, DateTime nowUtc)
        {
            // All cache reads and mutations go through this lock; EnsureLoaded and
            // ScheduleSaveUnsafe assume the caller holds it.
            lock (LockObj)
            {
                var list = EnsureLoaded();

                // Guard: skip if less than 5 minutes have passed since the last entry.
                if (list.Count > 0)
                {
                    var last = list[^1];
                    // Both sides are converted to UTC so a Local or Unspecified kind on either
                    // timestamp cannot skew the gap.
                    var elapsed = nowUtc.ToUniversalTime() - last.Timestamp.ToUniversalTime();
                    // At most one entry per 5 minutes, so 7 days hold about 7 × 24 × 12 = 2 016
                    // entries.
                    if (elapsed < TimeSpan.FromMinutes(5))
                        return;
                }

                // Values are clamped to 0–100 before storing, so averages over the list also stay
                // within 0–100.
                var snapshot = new TrendSnapshot(
                    nowUtc.ToUniversalTime(),
                    Math.Clamp(cpuPercent, 0, 100),
                    Math.Clamp(ramPercent, 0, 100),
                    Math.Clamp(healthScore, 0, 100));

                list.Add(snapshot);

                // Prune entries older than 7 days.
                var cutoff = nowUtc.ToUniversalTime() - TimeSpan.FromDays(7);
                // Pruning runs only when a snapshot is added; a skipped call leaves stale entries
                // in place until the next accepted one.
                list.RemoveAll(s => s.Timestamp.ToUniversalTime() < cutoff);

                // The cache is already updated here, so a failed or cancelled write loses only the
                // disk copy, not in-memory data.
                ScheduleSaveUnsafe();
            }
        }

        // ── Summary ────────────────────────────────────────────────────────────

        /// <summary>
        /// Returns averages computed from cached data for: last 1 hour, last 24 hours, and
        /// the prior-hour window (2–1 h ago) so the caller can compute direction.
        /// </summary>
        public static HistoricalTrendSummary GetSummary(DateTime nowUtc)
        {
            lock (LockObj)
            {
                var list = EnsureLoaded();
                var now  = nowUtc.ToUniversalTime();

                // Windows are inclusive at the upper edge: a snapshot exactly 1 h old counts in
                // last1h, not prev1h.
                var last1h = list.Where(s => now - s.Timestamp.ToUniversalTime() <= TimeSpan.FromHours(1)).ToList();
                var last24h = list.Where(s => now - s.Timestamp.ToUniversalTime() <= TimeSpan.FromHours(24)).ToList();
                var prev1h  = list.Where(s =>
                {
                    var age = now - s.Timestamp.ToUniversalTime();
                    return age > TimeSpan.FromHours(1) && age <= TimeSpan.FromHours(2);
                }).ToList();

                double Avg(List<TrendSnapshot> items, Func<TrendSnapshot, double> sel) =>
                    items.Count > 0 ? items.Average(sel) : 0;

                var cpu1h     = Avg(last1h,  s => s.CpuPercent);
                var ram1h     = Avg(last1h,  s => s.RamPercent);
                var health1h  = Avg(last1h,  s => s.HealthScore);
                var cpu24h    = Avg(last24h, s => s.CpuPercent);
                var ram24h    = Avg(last24h, s => s.RamPercent);
                var health24h = Avg(last24h, s => s.HealthScore);
                // With no prior-hour data the baseline equals health1h, so the reported delta is 0
                // rather than the full score.
                var prevHealth = prev1h.Count > 0 ? prev1h.Average(s => s.HealthScore) : health1h;

                // Delta example: health1h 80, prevHealth 72 gives +8, meaning health improved over
                // the last hour.
                return new HistoricalTrendSummary(cpu1h, ram1h, health1h, cpu24h, ram24h, health24h, health1h - prevHealth, last1h.Count, last24h.Count);
            }
        }

        // ── File I/O ───────────────────────────────────────────────────────────

        /// <summary>Loads the file into cache if not already loaded. Returns the mutable list.</summary>
        private static List<TrendSnapshot> EnsureLoaded()
        {
            // Only the first call touches the disk; later file changes are never reread while the
            // process runs.
            if (_cache != null) return _cache;
            try
            {
                if (!File.Exists(FilePath))
                {
                    _cache = [];
                    return _cache;
                }
                var json = File.ReadAllText(FilePath);
                _cache = JsonSerializer.Deserialize<List<TrendSnapshot>>(json) ?? [];
            }
            catch
            {
                // An unreadable or corrupt file yields an empty list, and the next save overwrites
                // it.
                _cache = [];
            }
            return _cache;
        }

        private static CancellationTokenSource? _debounceCts;

        /// <summary>
        /// Must be called under LockObj; the list copy and the token swap are not synchronised
        /// otherwise.
        /// </summary>
        private static void ScheduleSaveUnsafe()
        {
            // Snapshot the list while we hold the lock, then debounce the disk write.
            var snapshots = _cache?.ToList() ?? [];
            // Cancelling the pending write means only the last call within 1.5 s reaches the disk.
            _debounceCts?.Cancel();
            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500, token);
                    Directory.CreateDirectory(DirPath);
                    var json = JsonSerializer.Serialize(snapshots, JsonOptions);
                    await File.WriteAllTextAsync(FilePath, json, token);
                }
                catch { }
            }, token);
        }
    }
}

using System.Text.Json;

namespace QuabeTo.Engine.Settings
{
    /// <summary>
    /// Persists optimization run history to disk so session stats
    /// survive app restarts. Data is stored in optimization-log.json
    /// inside the application data directory.
    /// </summary>
    public static class OptimizationLogService
    {
        private static readonly string _dir = AppDataPathResolver.GetDataDirectory();

        private static readonly string _path = Path.Combine(_dir, "optimization-log.json");

        private static readonly JsonSerializerOptions _opts = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Loads the persisted optimization run records.
        /// Returns an empty list when the file is missing or cannot be read.
        /// </summary>
        public static List<OptimizationRunRecord> Load()
        {
            try
            {
                if (!File.Exists(_path))
                    return [];

                var json = File.ReadAllText(_path);
                return JsonSerializer.Deserialize<List<OptimizationRunRecord>>(json) ?? [];
            }
            catch
            {
                return [];
            }
        }

        private static CancellationTokenSource? _debounceCts;
        private static readonly object _lock = new();

        /// <summary>
        /// Saves optimization run records to disk after a trailing 2-second quiet period.
        /// Rapid successive calls (e.g., during a batch run) are coalesced into a single write.
        /// </summary>
        public static void Save(IEnumerable<OptimizationRunRecord> records)
        {
            // The records are copied before the lock so the delayed write never sees later changes
            // to the caller's collection.
            var snapshot = records.ToList();
            lock (_lock)
            {
                // Each call cancels the previous pending write; only the last set within 2 s is
                // written.
                _debounceCts?.Cancel();
                _debounceCts = new CancellationTokenSource();
                var token = _debounceCts.Token;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Cancellation throws here and is swallowed by the empty catch, so
                        // superseded writes end silently.
                        await Task.Delay(2000, token);
                        Directory.CreateDirectory(_dir);
                        var json = JsonSerializer.Serialize(snapshot, _opts);
                        // Once begun, the write is not cancelled, so a newer Save never leaves a
                        // half-written file.
                        await File.WriteAllTextAsync(_path, json);
                    }
                    catch { }
                }, token);
            }
        }
    }
}

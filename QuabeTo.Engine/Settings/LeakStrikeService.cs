using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace QuabeTo.Engine.Settings;

/// <summary>
/// Persists leak strike records to disk so strikes survive app restarts.
/// </summary>
public static class LeakStrikeService
{
    private static readonly string _dir  = AppDataPathResolver.GetDataDirectory();
    private static readonly string _path = Path.Combine(_dir, "leak-strikes.json");
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true
    };

    /// <summary>Loads persisted records from disk. Returns an empty list on any failure.</summary>
    public static List<LeakStrikeRecord> Load()
    {
        try
        {
            // A missing file means no strikes, not an error.
            if (!File.Exists(_path)) return [];
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<List<LeakStrikeRecord>>(json) ?? [];
        }
        catch { return []; }
    }

    /// <summary>Saves the current record set to disk. Swallows IO errors to avoid crashing the monitor.</summary>
    public static void Save(IEnumerable<LeakStrikeRecord> records)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            // Writes synchronously with no debounce, so every call rewrites the whole file.
            File.WriteAllText(_path, JsonSerializer.Serialize(records, _opts));
        }
        catch { }
    }
}

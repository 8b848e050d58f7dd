/*
 * Saves and reloads a list of text lines as an indented JSON array in one file inside the resolved
 * data directory. Every error is swallowed, so a missing, unreadable or malformed file loads as an
 * empty list and a failed write is lost.
 */
using System.IO;
using System.Text.Json;

namespace QuabeTo.Engine.Settings;

/// <summary>
/// Persists recent diagnostics output across launches.
/// </summary>
public static class DiagnosticsOutputHistoryService
{
    /// <summary>
    /// Resolved once, when the class is first used, so later registry changes are not seen until
    /// the process restarts.
    /// </summary>
    private static readonly string _dir  = AppDataPathResolver.GetDataDirectory();
    private static readonly string _path = Path.Combine(_dir, "diagnostics-output-history.json");

    private static readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public static List<string> Load()
    {
        try
        {
            if (!File.Exists(_path)) return [];
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path)) ?? [];
        }
        catch { return []; }
    }

    public static void Save(IEnumerable<string> lines)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(lines.ToList(), _options));
        }
        catch { }
    }
}

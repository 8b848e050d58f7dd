/*
 * Reads and writes app settings as indented JSON in the app data directory, and falls back to a
 * fresh default object when the file is missing or unreadable. Load first checks the raw JSON for
 * three boolean keys, then deserializes it and hands both results to Migrate. Migrate cleans up
 * themes, the panel and the time range, moves legacy focus fields into the auto-boost fields, sets
 * absent booleans to true and clamps the toast duration. It calls Save only if something changed.
 * Save returns false instead of throwing.
 */
using System.Text.Json;

namespace QuabeTo.Engine.Settings
{
    public static class SettingsService
    {
        private static readonly string _dir = AppDataPathResolver.GetDataDirectory();

        private static readonly string _path = Path.Combine(_dir, "settings.json");

        private static readonly JsonSerializerOptions _opts = new()
        {
            WriteIndented = true
        };

        public static AppSettings Load()
        {
            try
            {
                if (!File.Exists(_path)) return new AppSettings();
                var json = File.ReadAllText(_path);
                // These start as true, so if the probe parse fails Migrate treats the keys as
                // present and leaves their values alone.
                bool hasToastNotificationsEnabled = true;
                bool hasMinimizeToTray = true;
                bool hasOptimizationProfileEnabled = true;
                // The raw document is checked because after deserialization an absent boolean and
                // an explicit false look the same, and only absent keys should be forced to true.
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    hasToastNotificationsEnabled = doc.RootElement.TryGetProperty(nameof(AppSettings.ToastNotificationsEnabled), out _);
                    hasMinimizeToTray = doc.RootElement.TryGetProperty(nameof(AppSettings.MinimizeToTray), out _);
                    hasOptimizationProfileEnabled = doc.RootElement.TryGetProperty(nameof(AppSettings.OptimizationProfileEnabled), out _);
                }
                catch { }
                // A literal JSON null gives a default object instead of null.
                var s = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                Migrate(s, hasToastNotificationsEnabled, hasMinimizeToTray, hasOptimizationProfileEnabled);
                return s;
            }
            catch { return new AppSettings(); }
        }

        /// <summary>False when the file could not be written, such as when it is locked.</summary>
        public static bool Save(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                File.WriteAllText(_path, JsonSerializer.Serialize(settings, _opts));
                return true;
            }
            catch { return false; }
        }

        /// <summary>Migrates legacy FocusTargets list into AutoBoostTargets and normalises field defaults.</summary>
        private static void Migrate(AppSettings s, bool hasToastNotificationsEnabled, bool hasMinimizeToTray, bool hasOptimizationProfileEnabled)
        {
            // Records whether any cleanup changed the object, so the file is rewritten only when
            // needed.
            bool dirty = false;

            s.CustomUserThemes ??= [];
            // seen.Add returns false for a repeat, so the first theme with a given trimmed name
            // wins regardless of case; for example "Dark" and " dark " keep only the first, and
            // blank names are dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int originalThemeCount = s.CustomUserThemes.Count;
            s.CustomUserThemes = s.CustomUserThemes
                .Where(t => !string.IsNullOrWhiteSpace(t.Name))
                .Where(t => seen.Add(t.Name.Trim()))
                .Select(t =>
                {
                    // The name is trimmed so the stored name matches the key used for duplicate
                    // checks.
                    t.Name = t.Name.Trim();
                    t.BaseTheme = Math.Clamp(t.BaseTheme, 0, 3);
                    t.SkinScale = Math.Clamp(t.SkinScale, 0.5, 3.0);
                    t.SkinToneAdjust = Math.Clamp(t.SkinToneAdjust, -60, 60);
                    if (string.IsNullOrWhiteSpace(t.SkinMode))
                        t.SkinMode = "Fit";
                    return t;
                })
                .ToList();
            // Only dropped themes are detected here, by comparing counts.
            if (s.CustomUserThemes.Count != originalThemeCount)
                dirty = true;

            // This runs after the theme cleanup, so an active name pointing at a dropped or
            // missing theme is cleared (compared ignoring case).
            if (!string.IsNullOrWhiteSpace(s.ActiveCustomThemeName) &&
                !s.CustomUserThemes.Any(t => t.Name.Equals(s.ActiveCustomThemeName, StringComparison.OrdinalIgnoreCase)))
            {
                s.ActiveCustomThemeName = null;
                dirty = true;
            }

            var validPanels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "cpu", "ram", "disk", "net", "gpu", "igpu", "temp"
            };
            // Because the set ignores case, "CPU" is accepted, while "foo" or an empty value
            // resets to "cpu".
            if (string.IsNullOrWhiteSpace(s.PerformanceSelectedPanel) ||
                !validPanels.Contains(s.PerformanceSelectedPanel))
            {
                s.PerformanceSelectedPanel = "cpu";
                dirty = true;
            }

            // Only these five ranges are allowed; for example 120 becomes 60.
            if (!(new[] { 60, 300, 900, 1800, 3600 }.Contains(s.PerformanceTimeRangeSeconds)))
            {
                s.PerformanceTimeRangeSeconds = 60;
                dirty = true;
            }

            // Migrate FocusTrackingEnabled → AutoBoostEnabled
#pragma warning disable CS0618
            if (s.FocusTrackingEnabled is { } focusTrackingEnabled)
            {
                // The legacy value is copied only when it was set, and nulling it stops this step
                // from running again on the next load.
                s.AutoBoostEnabled = focusTrackingEnabled;
                s.FocusTrackingEnabled = null;
                dirty = true;
            }

            // Migrate FocusTargets (List<string>) → AutoBoostTargets (List<AutoBoostTarget>)
            if (s.FocusTargets is { Count: > 0 })
            {
                // Names already in AutoBoostTargets are skipped (ignoring case), so duplicates in
                // the legacy list collapse to one target.
                foreach (var raw in s.FocusTargets)
                {
                    // Strips quotes and spaces, then any path and ".exe", so "C:\x\game.exe"
                    // becomes "game" and "my.app" stays.
                    var name = Process.ActivityTracker.ToProcessName(raw);
                    if (!s.AutoBoostTargets.Any(t => t.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        s.AutoBoostTargets.Add(new AutoBoostTarget
                        {
                            ProcessName = name,
                            DisplayName = name,
                            Source = Process.AppSource.Manual,
                            Enabled = true
                        });
                }
                // The legacy list is cleared once copied so it is not migrated again.
                s.FocusTargets = null;
                dirty = true;
            }
#pragma warning restore CS0618

            // Only an absent key is set to true; an explicit false from the file is kept.
            if (!hasToastNotificationsEnabled)
            {
                s.ToastNotificationsEnabled = true;
                dirty = true;
            }

            if (!hasMinimizeToTray)
            {
                s.MinimizeToTray = true;
                dirty = true;
            }

            if (!hasOptimizationProfileEnabled)
            {
                s.OptimizationProfileEnabled = true;
                dirty = true;
            }

            // For example 0 becomes 1 and 15 becomes 10.
            var normalizedToastSeconds = Math.Clamp(s.ToastDurationSeconds, 1, 10);
            if (s.ToastDurationSeconds != normalizedToastSeconds)
            {
                s.ToastDurationSeconds = normalizedToastSeconds;
                dirty = true;
            }

            // If this write fails, the file stays as it was, so the same cleanup runs again on the
            // next load.
            if (dirty) Save(s);
        }
    }
}

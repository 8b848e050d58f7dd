using Microsoft.Win32;

namespace QuabeTo.Engine.Settings
{
    /// <summary>
    /// Reads installer-written update preferences from the registry and applies them.
    /// This service consumes those values once, cleans up the registry flags, and leaves
    /// the data files untouched on every subsequent launch.
    ///
    /// If no pending flag is found, the function returns with no side effects.
    /// Files are kept unless the installer explicitly requests removal.
    /// </summary>
    public static class InstallerUpdatePreferenceService
    {
        private const string RegistrySubKey = @"Software\LanraRia\PPO\Installer";

        /// <summary>
        /// Reads a pending flag from the installer registry key, applies the keep-or-delete choices
        /// for data files once, then clears the flag.
        /// </summary>
        public static void ApplyPendingUpdateSelections()
        {
            // Check both HKCU and HKLM. HKCU wins if both are set.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                try
                {
                    // The 64-bit view is forced so a 32-bit process still reads the same key the
                    // installer wrote.
                    using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                    // Opened writable because the flags are cleared afterwards; without write
                    // access this throws and the hive is skipped.
                    using var key     = baseKey.OpenSubKey(RegistrySubKey, writable: true);
                    if (key is null) continue;

                    // Only exactly 1 counts as pending; a missing or unparsable value is treated
                    // as 0.
                    if (ReadInt(key, "UpdatePreferencePending", 0) != 1) continue;

                    // Found a pending flag — read and apply preferences.
                    var dataDir      = AppDataPathResolver.GetDataDirectory();
                    // Each keep flag defaults to 1, so a missing value keeps the file.
                    var keepSettings = ReadInt(key, "KeepSettingsFile",      1) == 1;
                    var keepLog      = ReadInt(key, "KeepOptimizationLog",   1) == 1;
                    var keepTrends   = ReadInt(key, "KeepHistoricalTrends",  1) == 1;
                    var keepLeakStr  = ReadInt(key, "KeepLeakStrikes",       1) == 1;

                    // Files are deleted before the flags are cleared; a failure after this point
                    // leaves the flag set and the choices apply again next launch.
                    ApplyFilePolicy(dataDir, "settings.json",             keepSettings);
                    ApplyFilePolicy(dataDir, "optimization-log.json",     keepLog);
                    ApplyFilePolicy(dataDir, "historical-trends.json",    keepTrends);
                    ApplyFilePolicy(dataDir, "leak-strikes.json",         keepLeakStr);

                    // Clear all pending flags so the next launch does not apply again.
                    key.SetValue("UpdatePreferencePending", 0, RegistryValueKind.DWord);
                    key.DeleteValue("KeepSettingsFile",     throwOnMissingValue: false);
                    key.DeleteValue("KeepOptimizationLog",  throwOnMissingValue: false);
                    key.DeleteValue("KeepHistoricalTrends", throwOnMissingValue: false);
                    key.DeleteValue("KeepLeakStrikes",      throwOnMissingValue: false);

                    // Stopping here means HKLM is never read or cleared once HKCU had a pending
                    // flag.
                    break; // First hive with a pending flag wins; do not process a second time.
                }
                catch
                {
                    // Registry read/write failure must not crash the app.
                }
            }
        }

        /// <summary>
        /// Keeps or removes a data file.
        /// Missing files are silently skipped; a failed delete throws, so the pending flag stays set.
        /// </summary>
        private static void ApplyFilePolicy(string dataDir, string fileName, bool keep)
        {
            if (keep) return;

            var path = Path.Combine(dataDir, fileName);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>Reads an integer registry value, returning <paramref name="fallback"/> on failure.</summary>
        private static int ReadInt(RegistryKey key, string valueName, int fallback)
        {
            try
            {
                // Accepts a DWORD or a numeric string; any other type or text falls back.
                return key.GetValue(valueName) is int v ? v : (key.GetValue(valueName) is string s && int.TryParse(s, out var p) ? p : fallback);
            }
            catch { return fallback; }
        }
    }
}

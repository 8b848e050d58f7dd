/*
 * Works out the data folder: a fixed folder under roaming ApplicationData, unless a string value
 * under one registry subkey in LocalMachine or CurrentUser names another path. Which hive is
 * checked first depends on whether the program runs from a Program Files folder. On the first call
 * in a process it copies loose files from an older folder name into the resolved folder when that
 * folder is absent or empty. Any failure falls back to the default path or is ignored.
 */
using Microsoft.Win32;

namespace QuabeTo.Engine.Settings;

public static class AppDataPathResolver
{
    private const string DefaultDataFolderName = "QuabeTo-Optimizer-stats";
    private const string LegacyDataFolderName = "QuabeToOptimizer";
    private const string RegistrySubKey = @"Software\LanraRia\PPO";
    private const string StatsDirectoryValueName = "StatsDirectory";
    private static readonly object SyncLock = new();
    /// <summary>
    /// Guarded by SyncLock and set before the copy is tried, so migration runs at most once per
    /// process, even if that copy throws. It goes into the path resolved on the first call.
    /// </summary>
    private static bool _migrationChecked;

    public static string GetDataDirectory()
    {
        var defaultPath = GetDefaultDataDirectory();
        var resolvedPath = ResolveOverridePath(defaultPath);
        EnsureLegacyMigration(defaultPath, resolvedPath);
        return resolvedPath;
    }

    public static string GetDefaultDataDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            DefaultDataFolderName);

    private static string ResolveOverridePath(string defaultPath)
    {
        // An installed copy prefers the machine-wide value and any other copy the per-user one.
        // Since ?? only skips null, an empty string in the first hive blocks the second and then
        // yields the default path.
        var overridePath = IsRunningFromProgramFiles()
            ? ReadRegistryValue(RegistryHive.LocalMachine) ?? ReadRegistryValue(RegistryHive.CurrentUser)
            : ReadRegistryValue(RegistryHive.CurrentUser) ?? ReadRegistryValue(RegistryHive.LocalMachine);

        if (string.IsNullOrWhiteSpace(overridePath))
            return defaultPath;

        try
        {
            // A value such as %APPDATA%\Stats is trimmed, expanded and made absolute. A relative
            // value resolves against the current directory, and one that GetFullPath rejects falls
            // back to the default.
            var expanded = Environment.ExpandEnvironmentVariables(overridePath.Trim());
            return Path.GetFullPath(expanded);
        }
        catch
        {
            return defaultPath;
        }
    }

    private static bool IsRunningFromProgramFiles()
    {
        try
        {
            var runningDir = Path.GetFullPath(AppContext.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var pfRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var pfX86Root = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return runningDir.StartsWith(pfRoot, StringComparison.OrdinalIgnoreCase)
                || runningDir.StartsWith(pfX86Root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadRegistryValue(RegistryHive hive)
    {
        try
        {
            // The 64-bit view is read even from a 32-bit process, and a value that is not a
            // string, such as a DWORD, reads as null.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var subKey = baseKey.OpenSubKey(RegistrySubKey);
            return subKey?.GetValue(StatsDirectoryValueName) as string;
        }
        catch
        {
            return null;
        }
    }

    private static void EnsureLegacyMigration(string defaultPath, string resolvedPath)
    {
        lock (SyncLock)
        {
            if (_migrationChecked) return;
            _migrationChecked = true;
            try
            {
                var legacyDefaultPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    LegacyDataFolderName);
                if (!Directory.Exists(legacyDefaultPath)) return;
                if (string.Equals(legacyDefaultPath, resolvedPath, StringComparison.OrdinalIgnoreCase)) return;
                // Migration is skipped when there is no legacy folder, when the resolved path is
                // the legacy folder itself, or when the target already holds any file or folder.
                if (Directory.Exists(resolvedPath) && Directory.EnumerateFileSystemEntries(resolvedPath).Any()) return;

                Directory.CreateDirectory(resolvedPath);
                // Only top-level files are copied and subfolders are not. Existing target files
                // are kept, and the legacy folder stays in place.
                foreach (var sourceFile in Directory.EnumerateFiles(legacyDefaultPath))
                {
                    var targetFile = Path.Combine(resolvedPath, Path.GetFileName(sourceFile));
                    if (!File.Exists(targetFile))
                    {
                        File.Copy(sourceFile, targetFile, overwrite: false);
                    }
                }
            }
            catch
            {
                // Keep startup resilient if copy or registry access fails.
            }
        }
    }
}

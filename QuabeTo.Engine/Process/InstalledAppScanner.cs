/*
 * Builds a deduplicated, name-sorted list of installed applications from the Windows uninstall
 * registry keys and from several game-launcher locations in the registry and on disk, and caches
 * it. GetApps runs Scan once under a lock and returns that same list until Refresh clears it. Scan
 * hands one shared list and one case-insensitive "seen" set to each source pass in a fixed order.
 * Each pass derives a process name, which is the chosen executable's file name without extension
 * or, failing that, a display name. It adds an entry only when that name is new, so an earlier
 * pass wins over a later one for the same process. Every pass swallows its own exceptions, so an
 * unreadable key, folder or file just yields fewer entries.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace QuabeTo.Engine.Process;

/// <summary>Scans the system for installed third-party applications.</summary>
public static class InstalledAppScanner
{
    /// <summary>
    /// Guards _cache, so concurrent GetApps callers trigger at most one scan and a Refresh cannot
    /// interleave with the null-check-and-assign.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Null means "not scanned yet". Once filled, GetApps returns this exact list instance to every
    /// caller until Refresh.
    /// </summary>
    private static List<InstalledApp>? _cache;

    // Publishers to exclude from Registry results (Microsoft system components).
    private static readonly HashSet<string> ExcludedPublishers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft Corporation", "Microsoft", "Microsoft Windows", "Windows"
    };

    // Substrings that indicate a non-user-facing registry entry.
    private static readonly string[] ExcludedFragments =
    [
        "Microsoft Visual C++", "Microsoft .NET", ".NET Runtime", ".NET SDK",
        ".NET Desktop Runtime", "ASP.NET", "Windows SDK", "Windows Driver Kit",
        "Visual Studio", "Microsoft Edge", "Microsoft OneDrive", "Microsoft Update",
        "Windows Software Development Kit", "Vulkan Runtime", "NVIDIA PhysX",
        "NVIDIA Graphics Driver", "AMD Software"
    ];

    // Registry uninstall paths (both 64-bit and 32-bit hive).
    private static readonly string[] UninstallPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    /// <summary>
    /// The scan runs while the lock is held, so a second caller blocks until the first scan
    /// finishes and then receives the same cached list rather than starting its own.
    /// </summary>
    public static IReadOnlyList<InstalledApp> GetApps()
    {
        lock (_lock)
        {
            _cache ??= Scan();
            return _cache;
        }
    }

    /// <summary>
    /// Only discards the cache; the next GetApps call pays for the rescan.
    /// </summary>
    public static void Refresh()
    {
        lock (_lock) { _cache = null; }
    }

    private static List<InstalledApp> Scan()
    {
        // The set compares case-insensitively, so it merges process names across passes. For
        // example, if the registry pass records "MyGame" from C:\Games\MyGame.exe, a later pass
        // that finds mygame.exe derives "mygame" and is skipped.
        var seen  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var apps  = new List<InstalledApp>();

        // Order matters: the registry pass runs first, so a process found both there and by a
        // launcher pass keeps the registry's display name, publisher and Source.
        ScanRegistry(apps, seen);
        ScanSteam(apps, seen);
        ScanEpic(apps, seen);
        ScanXbox(apps, seen);
        ScanEAPlay(apps, seen);
        ScanGOG(apps, seen);

        // Sorting after all passes makes the result alphabetical by display name whatever pass
        // found each entry. List.Sort is unstable, so entries with equal names keep no fixed
        // relative order.
        apps.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
        return apps;
    }

    // -- Registry: HKLM/HKCU Uninstall keys -----------------------------------

    private static void ScanRegistry(List<InstalledApp> apps, HashSet<string> seen)
    {
        // Each path is read under both the machine and the current-user root, so four uninstall
        // key locations are tried per scan.
        foreach (string basePath in UninstallPaths)
        {
            ScanRegistryHive(Registry.LocalMachine, basePath, apps, seen);
            ScanRegistryHive(Registry.CurrentUser,  basePath, apps, seen);
        }
    }

    private static void ScanRegistryHive(
        RegistryKey root, string path, List<InstalledApp> apps, HashSet<string> seen)
    {
        try
        {
            // OpenSubKey returns null for a missing path instead of throwing, so an absent key
            // simply contributes nothing.
            using var key = root.OpenSubKey(path);
            if (key is null) return;

            foreach (string sub in key.GetSubKeyNames())
            {
                // The per-entry try keeps one unreadable subkey from aborting the rest of the
                // hive.
                try
                {
                    using var app = key.OpenSubKey(sub);
                    if (app is null) continue;

                    string? display = app.GetValue("DisplayName") as string;
                    // Entries with no display name are not shown in the result at all.
                    if (string.IsNullOrWhiteSpace(display)) continue;

                    // Skip system components.
                    object? sysComp = app.GetValue("SystemComponent");
                    // A DWORD value reads back as int, so only a numeric 1 skips the entry. A
                    // value of any other type, such as the string "1", does not match the pattern
                    // and the entry is kept.
                    if (sysComp is int si && si == 1) continue;

                    // Skip excluded publishers.
                    string? publisher = app.GetValue("Publisher") as string;
                    // This is an exact, case-insensitive match on the whole publisher string, so a
                    // publisher that merely contains one of these names is excluded only if the
                    // display name hits a fragment below.
                    if (publisher is not null && ExcludedPublishers.Contains(publisher)) continue;

                    // Skip excluded name fragments.
                    if (ExcludedFragments.Any(f => display.Contains(f, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // DisplayIcon is preferred, and InstallLocation is read only when DisplayIcon
                    // is absent or not a string. An InstallLocation that is a folder fails the
                    // .exe check in NormaliseExePath and yields null.
                    string? iconOrDir = app.GetValue("DisplayIcon") as string
                                     ?? app.GetValue("InstallLocation") as string;
                    string? exePath = NormaliseExePath(iconOrDir);
                    // For example, a DisplayIcon of "\"C:\\Tools\\Foo.exe\",0" normalises to
                    // C:\Tools\Foo.exe, which gives the process name "Foo". With no usable
                    // executable, the whole display name, such as "Foo Suite 2", becomes the
                    // process name.
                    string  procName = exePath is not null
                        ? Path.GetFileNameWithoutExtension(exePath) : display;

                    // A name already recorded, from this hive or an earlier one, drops the entry.
                    if (!seen.Add(procName)) continue;

                    apps.Add(new InstalledApp
                    {
                        DisplayName = display,
                        ProcessName = procName,
                        ExePath     = exePath,
                        Publisher   = publisher,
                        Source      = AppSource.Installed
                    });
                }
                catch { }
            }
        }
        catch { }
    }

    // -- Steam (registry + libraryfolders.vdf + directory-scan across all drives)

    private static void ScanSteam(List<InstalledApp> apps, HashSet<string> seen)
    {
        try
        {
            // Every Add below is preceded by a case-insensitive Any check, so a library found both
            // through the registry and through the drive scan is read only once. Paths are
            // compared as raw strings, so spellings that differ only in form are not merged.
            var installRoots = new List<string>();

            // 1. Try the registry (fastest, most accurate).
            try
            {
                // The 32-bit registry view path is tried first, and the native path only when that
                // key is missing.
                using var steamKey =
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")
                    ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");

                string? steamPath = steamKey?.GetValue("InstallPath") as string;
                // A stale InstallPath that no longer exists skips the whole registry step,
                // including libraryfolders.vdf.
                if (steamPath is not null && Directory.Exists(steamPath))
                {
                    installRoots.Add(steamPath);

                    // Parse libraryfolders.vdf for extra library paths.
                    string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                    {
                        // The file is scanned line by line rather than parsed. Any line whose
                        // trimmed text starts with the quoted key path adds a library, wherever it
                        // sits in the file's structure.
                        foreach (string line in File.ReadLines(vdf))
                        {
                            string l = line.Trim();
                            if (!l.StartsWith("\"path\"", StringComparison.OrdinalIgnoreCase))
                                continue;
                            // For example, "path"<tabs>"D:\SteamLibrary" splits on quotes into
                            // three parts: path, the tab run, and D:\SteamLibrary. The last part
                            // is taken as the folder.
                            string[] parts = l.Split('"', StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length < 2) continue;
                            string libPath = parts[^1];
                            if (!string.IsNullOrWhiteSpace(libPath) && Directory.Exists(libPath)
                                && !installRoots.Any(r => r.Equals(libPath, StringComparison.OrdinalIgnoreCase)))
                            {
                                installRoots.Add(libPath);
                            }
                        }
                    }
                }
            }
            catch { }

            // 2. Scan all fixed drives for steamapps presence.
            foreach (var drive in DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            {
                // This is the drive root, such as C:\, and the fixed candidates below are built
                // from it.
                string root = drive.RootDirectory.FullName;

                // Common Steam root folders on any drive.
                foreach (string candidate in new[]
                {
                    Path.Combine(root, "SteamLibrary"),
                    Path.Combine(root, "Steam"),
                    Path.Combine(root, "Program Files",    "Steam"),
                    Path.Combine(root, "Program Files (x86)", "Steam")
                })
                {
                    // The fixed candidate names only need a steamapps folder. The generic scan
                    // below demands steamapps\common, so it picks up fewer false hits among
                    // arbitrary folders.
                    if (Directory.Exists(Path.Combine(candidate, "steamapps"))
                        && !installRoots.Any(r => r.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                    {
                        installRoots.Add(candidate);
                    }
                }

                // Any top-level directory that contains steamapps.
                try
                {
                    // Only the drive's top-level folders are checked; a library nested deeper is
                    // found only through libraryfolders.vdf.
                    foreach (string dir in Directory.EnumerateDirectories(root))
                    {
                        // Access to one protected folder can fail without stopping the enumeration
                        // of its siblings.
                        try
                        {
                            if (Directory.Exists(Path.Combine(dir, "steamapps", "common"))
                                && !installRoots.Any(r => r.Equals(dir, StringComparison.OrdinalIgnoreCase)))
                            {
                                installRoots.Add(dir);
                            }
                        }
                        catch { /* protected dir - skip */ }
                    }
                }
                catch { }
            }

            // With no root found, the manifest loop has nothing to read.
            if (installRoots.Count == 0) return;

            foreach (string root in installRoots)
            {
                string steamapps = Path.Combine(root, "steamapps");
                // Roots taken from libraryfolders.vdf were only checked to exist, so one lacking
                // steamapps is skipped here.
                if (!Directory.Exists(steamapps)) continue;

                // Each appmanifest_*.acf describes one installed app.
                foreach (string acf in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
                {
                    try
                    {
                        string[] lines = File.ReadAllLines(acf);
                        string? name = null, installDir = null;

                        // Later matching lines overwrite earlier ones, so if a manifest has
                        // several quoted "name" or "installdir" keys, the last one in the file
                        // wins.
                        foreach (string line in lines)
                        {
                            if (line.Contains("\"name\"", StringComparison.OrdinalIgnoreCase))
                                name = ExtractVdfValue(line);
                            else if (line.Contains("\"installdir\"", StringComparison.OrdinalIgnoreCase))
                                installDir = ExtractVdfValue(line);
                        }

                        // Both values are needed: name for display, and installdir to locate the
                        // executable.
                        if (name is null || installDir is null) continue;

                        // Skip Steam runtime / redistributables.
                        if (name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase)) continue;
                        // Runtime and compatibility-tool entries are dropped by name prefix.
                        if (name.StartsWith("Proton ", StringComparison.OrdinalIgnoreCase)) continue;
                        if (name.StartsWith("Steam Linux", StringComparison.OrdinalIgnoreCase)) continue;

                        string gameDir = Path.Combine(steamapps, "common", installDir);
                        // FindMainExe looks only at the top level of the install folder. A game
                        // whose executable lives in a subfolder gets null here and is keyed by its
                        // manifest name instead.
                        string? exe = FindMainExe(gameDir);
                        string procName = exe is not null
                            ? Path.GetFileNameWithoutExtension(exe) : name;

                        // A process name already taken by the registry pass drops this entry.
                        if (!seen.Add(procName)) continue;

                        apps.Add(new InstalledApp
                        {
                            DisplayName = name,
                            ProcessName = procName,
                            ExePath     = exe,
                            Publisher   = "Steam",
                            Source      = AppSource.Steam
                        });
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    // -- Epic (manifests + drive-scan) ----------------------------------------

    private static void ScanEpic(List<InstalledApp> apps, HashSet<string> seen)
    {
        try
        {
            // 1. ProgramData manifests (primary).
            string manifestDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");

            if (Directory.Exists(manifestDir))
            {
                // A file that is not valid JSON throws in Parse and is skipped by the inner catch.
                foreach (string file in Directory.EnumerateFiles(manifestDir, "*.item"))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(file));
                        var root = doc.RootElement;

                        // GetString throws when a property holds a number, object or other
                        // non-string. The inner catch then skips the whole file, while a JSON null
                        // gives a null value.
                        string? displayName  = root.TryGetProperty("DisplayName",  out var n) ? n.GetString() : null;
                        string? installLoc   = root.TryGetProperty("InstallLocation", out var il) ? il.GetString() : null;
                        string? launchExe    = root.TryGetProperty("LaunchExecutable", out var le) ? le.GetString() : null;

                        if (displayName is null) continue;

                        string? exePath = null;
                        // LaunchExecutable is joined onto InstallLocation without checking that
                        // the file exists, unlike the registry pass.
                        if (installLoc is not null && launchExe is not null)
                            exePath = Path.Combine(installLoc, launchExe);

                        string procName = exePath is not null
                            ? Path.GetFileNameWithoutExtension(exePath) : displayName;

                        if (!seen.Add(procName)) continue;

                        apps.Add(new InstalledApp
                        {
                            DisplayName = displayName,
                            ProcessName = procName,
                            ExePath     = exePath,
                            Publisher   = "Epic Games",
                            Source      = AppSource.Epic
                        });
                    }
                    catch { }
                }
            }
        }
        catch { }

        // 2. Drive-scan fallback for Epic games installed outside the default root.
        try
        {
            // The set compares case-insensitively, so a folder matched both as a candidate and by
            // the enumeration below, such as C:\Epic Games, is scanned once.
            var epicRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            {
                string root = drive.RootDirectory.FullName;
                foreach (string candidate in new[]
                {
                    Path.Combine(root, "Epic Games"),
                    Path.Combine(root, "EPIC"),
                    Path.Combine(root, "Program Files", "Epic Games"),
                    Path.Combine(root, "Program Files (x86)", "Epic Games")
                })
                {
                    if (Directory.Exists(candidate))
                        epicRoots.Add(candidate);
                }

                try
                {
                    // This catches any casing of the two folder names at the drive's top level. It
                    // overlaps with the candidates above, and the set absorbs the overlap.
                    foreach (string dir in Directory.EnumerateDirectories(root))
                    {
                        string name = Path.GetFileName(dir);
                        if (name is not null &&
                            (name.Equals("Epic Games", StringComparison.OrdinalIgnoreCase) ||
                             name.Equals("EPIC",       StringComparison.OrdinalIgnoreCase)))
                        {
                            epicRoots.Add(dir);
                        }
                    }
                }
                catch { }
            }

            foreach (string epicRoot in epicRoots)
            {
                try
                {
                    // Every subfolder of a root is treated as one game unless the name checks
                    // below drop it.
                    foreach (string gameDir in Directory.EnumerateDirectories(epicRoot))
                    {
                        string dirName = Path.GetFileName(gameDir);
                        if (string.IsNullOrEmpty(dirName)) continue;
                        // Launcher, prerequisite and DirectX redistributable folders are skipped
                        // because they are not games.
                        if (dirName.Equals("Launcher", StringComparison.OrdinalIgnoreCase)) continue;
                        if (dirName.Contains("Prerequisites", StringComparison.OrdinalIgnoreCase)) continue;
                        if (dirName.Contains("DirectXRedist", StringComparison.OrdinalIgnoreCase)) continue;

                        string? exe = FindMainExe(gameDir);
                        string procName = exe is not null ? Path.GetFileNameWithoutExtension(exe) : dirName;

                        // Games the manifest step already recorded under the same executable name
                        // are skipped here.
                        if (!seen.Add(procName)) continue;

                        // Without a manifest the folder name is the only label available, so it
                        // becomes the display name.
                        apps.Add(new InstalledApp
                        {
                            DisplayName = dirName,
                            ProcessName = procName,
                            ExePath     = exe,
                            Publisher   = "Epic Games",
                            Source      = AppSource.Epic
                        });
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    // -- Xbox / Microsoft Store -----------------------------------------------

    private static void ScanXbox(List<InstalledApp> apps, HashSet<string> seen)
    {
        try
        {
            // Xbox games installed via the Microsoft Store root path.
            var xboxRoots = new List<string>();

            foreach (var drive in DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            {
                // Only a top-level XboxGames folder on each fixed drive is considered.
                string xboxDir = Path.Combine(drive.RootDirectory.FullName, "XboxGames");
                if (Directory.Exists(xboxDir))
                    xboxRoots.Add(xboxDir);
            }

            foreach (string root in xboxRoots)
            {
                try
                {
                    foreach (string gameDir in Directory.EnumerateDirectories(root))
                    {
                        string gameName = Path.GetFileName(gameDir);
                        if (string.IsNullOrEmpty(gameName)) continue;

                        // Xbox games have a content folder inside.
                        string contentDir = Path.Combine(gameDir, "Content");
                        // The Content subfolder is searched when present, otherwise the game
                        // folder itself. Either way only the top level is searched, so an
                        // executable nested deeper is missed.
                        string searchDir = Directory.Exists(contentDir) ? contentDir : gameDir;

                        string? exe = FindMainExe(searchDir);
                        string procName = exe is not null
                            ? Path.GetFileNameWithoutExtension(exe) : gameName;

                        // When no executable is found, the folder name serves as the process name
                        // and the duplicate key.
                        if (!seen.Add(procName)) continue;

                        apps.Add(new InstalledApp
                        {
                            DisplayName = gameName,
                            ProcessName = procName,
                            ExePath     = exe,
                            Publisher   = "Xbox",
                            Source      = AppSource.Xbox
                        });
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    // -- EA Play ---------------------------------------------------------------

    private static void ScanEAPlay(List<InstalledApp> apps, HashSet<string> seen)
    {
        try
        {
            // EA App manifests (EA Desktop / Origin).
            string eaPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EA Desktop", "InstallData");

            // Fallback: older Origin path.
            if (!Directory.Exists(eaPath))
                eaPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Origin", "LocalContent");

            // Only one folder is read: the second path is used only when the first does not exist.
            if (Directory.Exists(eaPath))
            {
                // Every .json below the folder is tried, at any depth. Files lacking the name
                // properties are dropped by the null check below.
                foreach (string file in Directory.EnumerateFiles(eaPath, "*.json", SearchOption.AllDirectories))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(file));
                        var root = doc.RootElement;

                        // If displayName exists but holds JSON null, the result is null and title
                        // is not consulted, because TryGetProperty already succeeded.
                        string? displayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString()
                                            : root.TryGetProperty("title", out var ttl) ? ttl.GetString() : null;

                        // The same rule applies here: dipInstallPath is read only when
                        // installLocation is absent altogether.
                        string? installLoc  = root.TryGetProperty("installLocation", out var il) ? il.GetString()
                                            : root.TryGetProperty("dipInstallPath", out var dip) ? dip.GetString() : null;

                        if (displayName is null) continue;

                        // With no install folder there is no executable, so the display name
                        // becomes the process name.
                        string? exe = installLoc is not null ? FindMainExe(installLoc) : null;
                        string procName = exe is not null
                            ? Path.GetFileNameWithoutExtension(exe) : displayName;

                        if (!seen.Add(procName)) continue;

                        apps.Add(new InstalledApp
                        {
                            DisplayName = displayName,
                            ProcessName = procName,
                            ExePath     = exe,
                            Publisher   = "EA",
                            Source      = AppSource.EAPlay
                        });
                    }
                    catch { }
                }
            }

            // Registry fallback for EA games installed via installer.
            try
            {
                // Only the 32-bit view path is opened, and a missing key leaves this step with
                // nothing to add.
                using var eaKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Electronic Arts");
                if (eaKey is not null)
                {
                    foreach (string sub in eaKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var game = eaKey.OpenSubKey(sub);
                            // A subkey that cannot be opened gives a null install folder and is
                            // skipped by the next check.
                            string? installDir = game?.GetValue("Install Dir") as string;
                            if (installDir is null || !Directory.Exists(installDir)) continue;

                            // The subkey name serves as the display name, and as the process name
                            // when no executable is found.
                            string? exe = FindMainExe(installDir);
                            string procName = exe is not null
                                ? Path.GetFileNameWithoutExtension(exe) : sub;

                            // Titles already recorded from the manifest files under the same
                            // process name are skipped.
                            if (!seen.Add(procName)) continue;

                            apps.Add(new InstalledApp
                            {
                                DisplayName = sub,
                                ProcessName = procName,
                                ExePath     = exe,
                                Publisher   = "EA",
                                Source      = AppSource.EAPlay
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
        catch { }
    }

    // -- GOG ------------------------------------------------------------------

    private static void ScanGOG(List<InstalledApp> apps, HashSet<string> seen)
    {
        try
        {
            using var gogKey =
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games")
                ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GOG.com\Games");

            // A missing key under both paths means nothing is added, with no error.
            if (gogKey is null) return;

            foreach (string sub in gogKey.GetSubKeyNames())
            {
                try
                {
                    using var game = gogKey.OpenSubKey(sub);
                    if (game is null) continue;

                    // Each value falls back to an upper-case name when the first read gives null
                    // or a non-string.
                    string? gameName   = game.GetValue("gameName") as string
                                      ?? game.GetValue("GAMENAME") as string;
                    string? exePath    = game.GetValue("exe")      as string
                                      ?? game.GetValue("EXE")      as string;
                    string? installDir = game.GetValue("path")     as string
                                      ?? game.GetValue("PATH")     as string;

                    // An entry without a name is dropped even when it has an executable.
                    if (gameName is null) continue;

                    // If exe not directly available, try scanning the install dir.
                    if (exePath is null && installDir is not null)
                        exePath = FindMainExe(installDir);

                    // An exe value from the registry is used as given; only the scanned fallback
                    // was checked to exist.
                    string procName = exePath is not null
                        ? Path.GetFileNameWithoutExtension(exePath) : gameName;

                    // Entries that earlier passes already produced under the same process name are
                    // not added again.
                    if (!seen.Add(procName)) continue;

                    apps.Add(new InstalledApp
                    {
                        DisplayName = gameName,
                        ProcessName = procName,
                        ExePath     = exePath,
                        Publisher   = "GOG",
                        Source      = AppSource.GOG
                    });
                }
                catch { }
            }
        }
        catch { }
    }

    // -- Helpers --------------------------------------------------------------

    private static string? ExtractVdfValue(string line)
    {
        // For example, <tabs>"installdir"<tabs>"MyGame" is trimmed, then split on quotes into
        // installdir, the tab run and MyGame, and MyGame is returned. A line with only a key
        // yields one part and gives null.
        string[] parts = line.Trim().Split('"', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^1] : null;
    }

    /// <summary>
    /// Finds the most likely main game .exe in a directory by size heuristic:
    /// picks the largest .exe that isn't a setup/uninstall/redistributable.
    /// </summary>
    private static string? FindMainExe(string dir)
    {
        if (!Directory.Exists(dir)) return null;

        try
        {
            // The exclusions are case-insensitive substrings of the file name, so
            // GameSetupTool.exe is also dropped. Among the rest, the largest file wins, and ties
            // keep enumeration order because OrderByDescending is stable. No match gives null.
            return Directory.EnumerateFiles(dir, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(f =>
                {
                    string name = Path.GetFileName(f);
                    return !name.Contains("unins", StringComparison.OrdinalIgnoreCase) &&
                           !name.Contains("redist", StringComparison.OrdinalIgnoreCase) &&
                           !name.Contains("UnityCrashHandler", StringComparison.OrdinalIgnoreCase) &&
                           !name.Contains("setup", StringComparison.OrdinalIgnoreCase);
                })
                .OrderByDescending(f => new FileInfo(f).Length)
                .FirstOrDefault();
        }
        catch
        {
            // Any error while listing or sizing the files makes the whole lookup return null
            // rather than a partial result.
            return null;
        }
    }

    /// <summary>Normalises a registry DisplayIcon / InstallLocation into an .exe path if possible.</summary>
    private static string? NormaliseExePath(string? raw)
    {
        if (raw is null) return null;
        // Surrounding quotes and spaces are stripped before the icon-index check, so the comma
        // search below works on the bare path.
        raw = raw.Trim('"', ' ');

        // Remove ',0' icon index suffix Windows sometimes adds.
        int comma = raw.LastIndexOf(',');
        // Only a numeric suffix is removed, so "C:\\app.exe,0" becomes "C:\\app.exe" while a comma
        // inside a folder name is kept. A quoted path before the index, as in
        // "\"C:\\app.exe\",0", then sheds its closing quote.
        if (comma > 0 && int.TryParse(raw[(comma + 1)..], out _))
            raw = raw[..comma].Trim('"', ' ');

        // A folder, a non-.exe icon file or a path that no longer exists all give null, and
        // callers then use the display name as the process name.
        return raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(raw)
            ? raw : null;
    }
}

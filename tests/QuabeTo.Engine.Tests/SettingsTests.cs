/*
 * Exercises the engine's persisted state in the real per-user data directory: settings round-trips
 * and migration of legacy keys, hourly and daily trend summaries, debounced and immediate JSON
 * logs, and parsing of Markdown process lists. The tests share files in that one directory, so
 * they depend on the assembly-wide setting that disables parallel test runs. Each test writes the
 * files it reads rather than relying on test order.
 */
using QuabeTo.Engine.Config;
using QuabeTo.Engine.Settings;

namespace QuabeTo.Engine.Tests;

public class SettingsTests
{
    /// <summary>
    /// Resolves through the same directory the services use, so a test can plant, corrupt or
    /// inspect their files directly.
    /// </summary>
    private static string DataFile(string name) => Path.Combine(AppDataPathResolver.GetDataDirectory(), name);

    [Fact]
    public void SettingsService_SavesLoads_AndMigratesOldFiles()
    {
        var dataDir = AppDataPathResolver.GetDataDirectory();
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuabeTo-Optimizer-stats"), dataDir);

        SettingsService.Save(new AppSettings { GaugeStyle = 1, MinimizeToTray = false, BalancedRamThreshold = 70 });
        var saved = SettingsService.Load();
        Assert.Equal((1, false, 70), (saved.GaugeStyle, saved.MinimizeToTray, saved.BalancedRamThreshold));

        // Legacy FocusTracking keys and out-of-range values are expected to map to AutoBoost
        // settings and be clamped, trimmed or deduplicated on load.
        File.WriteAllText(DataFile("settings.json"), """
            {
              "FocusTrackingEnabled": true,
              "FocusTargets": [ "\"/games/game.exe\"", "other" ],
              "ToastDurationSeconds": 25,
              "ToastNotificationsEnabled": false,
              "PerformanceSelectedPanel": "bogus",
              "PerformanceTimeRangeSeconds": 61,
              "CustomUserThemes": [ { "Name": " Neon " }, { "Name": "neon" }, { "Name": "" } ],
              "ActiveCustomThemeName": "gone"
            }
            """);
        var migrated = SettingsService.Load();

        Assert.True(migrated.AutoBoostEnabled);
        // The quoted path "/games/game.exe" is expected to reduce to the bare name "game".
        Assert.Equal(["game", "other"], migrated.AutoBoostTargets.Select(t => t.ProcessName));
        Assert.Equal(10, migrated.ToastDurationSeconds);
        Assert.False(migrated.ToastNotificationsEnabled);
        // Neither key appears in the planted file, so defaults apply; the earlier saved false does
        // not survive the overwrite.
        Assert.True(migrated.MinimizeToTray);
        Assert.True(migrated.OptimizationProfileEnabled);
        Assert.Equal(("cpu", 60), (migrated.PerformanceSelectedPanel, migrated.PerformanceTimeRangeSeconds));
        // " Neon " is trimmed, "neon" is dropped as a case-insensitive duplicate, and the empty
        // name is dropped.
        Assert.Equal("Neon", Assert.Single(migrated.CustomUserThemes).Name);
        Assert.Null(migrated.ActiveCustomThemeName);

        // The migrated file was written back, so the old keys are gone.
        var rewritten = File.ReadAllText(DataFile("settings.json"));
        Assert.Contains("\"FocusTargets\": null", rewritten);
        // A second load must keep the migrated targets even though the legacy key is now null.
        Assert.Equal(["game", "other"], SettingsService.Load().AutoBoostTargets.Select(t => t.ProcessName));

        // Unparseable JSON falls back to defaults, where BalancedRamThreshold is 60.
        File.WriteAllText(DataFile("settings.json"), "{ not json");
        Assert.Equal(60, SettingsService.Load().BalancedRamThreshold);
    }

    [Fact]
    public void HistoricalTrendService_SummarisesTheLastHourDayAndDirection()
    {
        // Far enough ahead that no other run's samples fall into the windows.
        var now = DateTime.UtcNow.AddYears(1);
        HistoricalTrendService.RecordSnapshot(10, 20, 60, now.AddMinutes(-90));
        // This sample sits exactly 60 minutes back and is still counted in the last hour.
        HistoricalTrendService.RecordSnapshot(30, 40, 90, now.AddMinutes(-60));
        // Under five minutes after the last entry: not recorded.
        HistoricalTrendService.RecordSnapshot(99, 99, 0, now.AddMinutes(-58));
        // RAM 150 is expected to count as 100.
        HistoricalTrendService.RecordSnapshot(50, 150, 70, now.AddMinutes(-10));

        var summary = HistoricalTrendService.GetSummary(now);

        // The last hour holds the samples at -60 and -10; the 24 hours hold all three recorded
        // samples.
        Assert.Equal((2, 3), (summary.Samples1h, summary.Samples24h));
        // CPU (30+50)/2=40, RAM (40+100)/2=70, health (90+70)/2=80.
        Assert.Equal((40, 70, 80), (summary.AvgCpu1h, summary.AvgRam1h, summary.AvgHealth1h));
        Assert.Equal(30, summary.AvgCpu24h);
        // The previous hour holds only the -90 sample, with health 60, so 80-60=20.
        Assert.Equal(20, summary.HealthDeltaVsPreviousHour);

        // The trend file is written in the background, so the test polls for it.
        Assert.True(Wait.For(() => File.Exists(DataFile("historical-trends.json"))));
    }

    [Fact]
    public void LogServices_SaveAndLoad()
    {
        var first = new OptimizationRunRecord("Passive", DateTime.UtcNow, 3, false, 12);
        var second = new OptimizationRunRecord("Balanced", DateTime.UtcNow, 5, true, 300, true);
        OptimizationLogService.Save([first]);
        OptimizationLogService.Save([first, second]);
        // Saves are written once two quiet seconds have passed; only the last one lands.
        Assert.Empty(OptimizationLogService.Load());
        // The timeout is raised above the default to cover the two-second quiet period.
        Assert.True(Wait.For(() => OptimizationLogService.Load().Count == 2, 6000));
        Assert.Equal([first, second], OptimizationLogService.Load());

        var strike = new LeakStrikeRecord("leaky", 42, 2, DateTime.UtcNow, "Trimmed working set");
        LeakStrikeService.Save([strike]);
        // Unlike the run log, this log is readable right after Save.
        Assert.Equal([strike], LeakStrikeService.Load());

        DiagnosticsOutputHistoryService.Save(["scan 1", "scan 2"]);
        Assert.Equal(["scan 1", "scan 2"], DiagnosticsOutputHistoryService.Load());
        File.WriteAllText(DataFile("diagnostics-output-history.json"), "[ broken");
        // A corrupt file yields an empty list rather than an exception.
        Assert.Empty(DiagnosticsOutputHistoryService.Load());
    }

    [Fact]
    public void InstallerUpdatePreferences_WithoutARegistry_LeaveTheDataFiles()
    {
        SettingsService.Save(new AppSettings());

        // Without a registry, applying pending selections must leave the data files in place.
        InstallerUpdatePreferenceService.ApplyPendingUpdateSelections();

        Assert.True(File.Exists(DataFile("settings.json")));
    }

    [Fact]
    public void ConfigLoader_ReadsTheShippedLists()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "Config");
        var guarded = ConfigLoader.LoadGuardedList(Path.Combine(config, "GuardedList.md"));
        var squelch = ConfigLoader.LoadSquelchList(Path.Combine(config, "SquelchList.md"));

        Assert.Contains("SVCHOST", guarded);
        Assert.Contains("Memory Compression", guarded);
        Assert.Contains("QuabeTo.UI", guarded);
        // Heading text is not taken as an entry.
        Assert.DoesNotContain("Guarded processes", guarded);
        Assert.Contains("OneDrive", squelch);
        Assert.Empty(ConfigLoader.LoadGuardedList(Path.Combine(config, "Missing.md")));

        var file = Path.GetTempFileName();
        File.WriteAllText(file, "# List\n\n- `game.exe`\n* Tool\nnot an item\n-\n");
        // "`game.exe`" loses its backticks and extension, "* Tool" is a bullet, the bare line and
        // the empty "-" item are skipped, and Order() makes the check independent of the returned
        // order.
        Assert.Equal(["game", "Tool"], ConfigLoader.LoadGuardedList(file).Order());
        File.Delete(file);
    }
}

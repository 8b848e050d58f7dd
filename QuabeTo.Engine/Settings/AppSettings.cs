/*
 * Holds the program's user settings as plain mutable classes: the top-level AppSettings plus
 * nested types for window positions, custom themes and auto-boost targets. Property initializers
 * supply the defaults, so new AppSettings() already carries a full default configuration, and any
 * value not assigned afterwards keeps its default. The classes contain no validation, so ranges
 * and consistency are left to the code that reads them.
 */
using System.Text.Json;
using QuabeTo.Engine.Process;

namespace QuabeTo.Engine.Settings;

public sealed class AppSettings
{
    public int ActiveProfile { get; set; }
    public bool RunOnStartup { get; set; }
    public bool OptimizationProfileEnabled { get; set; } = true;
    public bool AutoBoostEnabled { get; set; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? FocusTrackingEnabled { get; set; }
    public List<AutoBoostTarget> AutoBoostTargets { get; set; } = new();
    public List<string> AutoBoostBlacklist { get; set; } = new();
    public bool FocusBoostEnabled { get; set; } = true;
    /// <summary>
    /// Unlike the other lists, this one has no initializer and is null until assigned;
    /// ExpertTabOrder and WindowPositions are the same.
    /// </summary>
    public List<string> FocusTargets { get; set; }
    public bool LeakPassiveKillEnabled { get; set; }
    public bool LeakBalancedKillEnabled { get; set; }
    public bool LeakAggressiveKillEnabled { get; set; }
    public bool MinimizeToTray { get; set; } = true;

    /// <summary>
    /// All three cooldowns default to 30 seconds, and the passive RAM threshold defaults higher
    /// than the balanced one, 80 against 60.
    /// </summary>
    public int PassiveCooldownSeconds { get; set; } = 30;
    public int BalancedCooldownSeconds { get; set; } = 30;
    public int AggressiveCooldownSeconds { get; set; } = 30;
    public int PassiveRamThreshold { get; set; } = 80;
    public int BalancedRamThreshold { get; set; } = 60;
    public int GaugeStyle { get; set; }
    public bool IsExpertMode { get; set; }
    public bool ToastNotificationsEnabled { get; set; } = true;
    public int ToastDurationSeconds { get; set; } = 3;
    public bool ShowSettingsSavedConfirmation { get; set; } = true;
    public bool FeatureTooltipsEnabled { get; set; } = true;
    public bool RememberLastProfile { get; set; } = true;
    public bool LeakSentinelEnabled { get; set; } = true;
    public int ActiveLeakSensitivity { get; set; } = 1;
    /// <summary>
    /// The Passive, Balanced and Aggressive groups tighten in step: interval 60, 30 and 15 seconds,
    /// growth 500, 250 and 150 MB, window 600, 300 and 180 seconds, and strikes 4, 3 and 2.
    /// </summary>
    public int LeakPassiveIntervalSec { get; set; } = 60;
    public int LeakPassiveGrowthMb { get; set; } = 500;
    public int LeakPassiveWindowSec { get; set; } = 600;
    public int LeakPassiveMaxStrikes { get; set; } = 4;
    public int LeakBalancedIntervalSec { get; set; } = 30;
    public int LeakBalancedGrowthMb { get; set; } = 250;
    public int LeakBalancedWindowSec { get; set; } = 300;
    public int LeakBalancedMaxStrikes { get; set; } = 3;
    public int LeakAggressiveIntervalSec { get; set; } = 15;
    public int LeakAggressiveGrowthMb { get; set; } = 150;
    public int LeakAggressiveWindowSec { get; set; } = 180;
    public int LeakAggressiveMaxStrikes { get; set; } = 2;
    public int LeakMemoryLimitPercent { get; set; } = 20;
    public int AppTheme { get; set; }
    public string? ActiveCustomThemeName { get; set; }
    public int LayoutProfilePreset { get; set; } = 1;
    public List<CustomUserTheme> CustomUserThemes { get; set; } = new();
    /// <summary>
    /// Milliseconds, unlike the second-based values around it, so the default of 1000 is one update
    /// per second.
    /// </summary>
    public int GraphUpdateIntervalMs { get; set; } = 1000;
    public string PerformanceSelectedPanel { get; set; } = "cpu";
    public string? PerformanceSelectedDisk { get; set; }
    public int PerformanceTimeRangeSeconds { get; set; } = 60;
    public List<int> ExpertTabOrder { get; set; }
    /// <summary>
    /// Keyed by string, and each entry stores only a left and top coordinate, not a size.
    /// </summary>
    public Dictionary<string, WindowPosition> WindowPositions { get; set; }
    public bool LightweightStartupEnabled { get; set; } = true;
    public int LightweightStartupDelaySeconds { get; set; } = 15;
    public bool ExperimentalFeaturesEnabled { get; set; } = true;
    public bool AdminEnabled { get; set; } = true;
    public bool TaskbarStatsEnabled { get; set; }
    public bool TaskbarStatsAlwaysOnTop { get; set; }
    public bool HasShownAdminPrompt { get; set; }
    public bool RememberAdminPreference { get; set; }
    public bool ExpertLicenseActivated { get; set; }
    public string? ExpertLicenseKey { get; set; }
    /// <summary>
    /// Null until a validation time is stored; the Utc suffix names the expected time kind, which
    /// nothing here enforces.
    /// </summary>
    public DateTime? ExpertLicenseValidatedUtc { get; set; }
}

public sealed class WindowPosition
{
    public double Left { get; set; }
    public double Top { get; set; }
}

/// <summary>
/// One saved theme: a name, a base theme number, twelve colors and skin-image options.
/// </summary>
public sealed class CustomUserTheme
{
    public string Name { get; set; } = "";
    public int BaseTheme { get; set; }

    /// <summary>
    /// Colors are kept as #RRGGBB text and are not parsed or checked here, so a malformed value is
    /// stored as given.
    /// </summary>
    public string ColorBackground { get; set; } = "#151D30";
    public string ColorSurface { get; set; } = "#263854";
    public string ColorBorder { get; set; } = "#405878";
    public string ColorTextPrimary { get; set; } = "#F8FAFC";
    public string ColorTextMuted { get; set; } = "#A0B4CC";
    public string ColorAccentBlue { get; set; } = "#3B9EFF";
    public string ColorAccentGreen { get; set; } = "#34D880";
    public string ColorAccentRed { get; set; } = "#FF7B50";
    public string ColorAccentAmber { get; set; } = "#FFCC33";
    public string ColorAccentPurple { get; set; } = "#6B91FF";
    public string ColorAccentCyan { get; set; } = "#20D8F0";
    public string ColorAccentTeal { get; set; } = "#50DEB0";

    public string? SkinImagePath { get; set; }
    public string SkinMode { get; set; } = "Fit";
    public double SkinScale { get; set; } = 1.0;
    public bool ApplySkinToBackgrounds { get; set; } = true;
    public int SkinToneAdjust { get; set; }
    public bool ApplySkinToPanels { get; set; }
}

public sealed class AutoBoostTarget
{
    /// <summary>
    /// The required modifier makes every object initializer set ProcessName. The other members fall
    /// back to an empty display name, Manual source, no path and enabled.
    /// </summary>
    public required string ProcessName { get; set; }
    public string DisplayName { get; set; } = "";
    public AppSource Source { get; set; } = AppSource.Manual;
    public string? ExePath { get; set; }
    public bool Enabled { get; set; } = true;
}

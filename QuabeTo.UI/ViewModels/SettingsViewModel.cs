/*
 * Backs a settings screen for a WPF app. It keeps one loaded AppSettings copy and mirrors its
 * values into observable properties. Each property's change handler checks or clamps the new
 * value, writes it into that copy and saves the file. Many handlers then raise an event or push
 * values to the ProfileManager. Every save first reloads the file, so fields written elsewhere are
 * carried over instead of being overwritten. Edition checks through AppFlavor lock down
 * Expert-only settings, themes and custom themes in the Basic edition. A built-in or custom theme
 * is applied through App.ApplyTheme once it has been saved.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using QuabeTo.Engine.Profiles;
using QuabeTo.Engine.Settings;
using QuabeTo.UI.Services;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace QuabeTo.UI.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Read-only edition flags for binding; they read AppFlavor on each access, so they follow it
    /// if it changes at runtime.
    /// </summary>
    public bool IsBasicEdition => AppFlavor.IsBasic;
    public bool IsExpertEdition => AppFlavor.IsExpert;
    /// <summary>
    /// Inclusive ranges for the leak-detection and startup-delay settings. They are used both when
    /// loading stored values and in each change handler, so a stored or typed value outside a range
    /// is pulled to the nearest bound.
    /// </summary>
    private const int LeakIntervalMinSec = 5;
    private const int LeakIntervalMaxSec = 300;
    private const int LeakGrowthMinMb = 32;
    private const int LeakGrowthMaxMb = 4096;
    private const int LeakWindowMinSec = 30;
    private const int LeakWindowMaxSec = 1800;
    private const int LeakStrikesMin = 1;
    private const int LeakStrikesMax = 10;
    private const int LeakMemoryLimitMinPercent = 1;
    private const int LeakMemoryLimitMaxPercent = 80;
    private const int StartupDelayMinSec = 5;
    private const int StartupDelayMaxSec = 30;
    private readonly ProfileManager _profileManager;
    /// <summary>
    /// The single in-memory settings object that every handler changes and then writes out. It is
    /// loaded once in the constructor, and fields other screens save are refreshed from the file
    /// before each write.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Hides the saved banner two seconds after the most recent save; Save restarts it.
    /// </summary>
    private readonly DispatcherTimer _savedBannerTimer;
    /// <summary>
    /// While true, OnAppThemeChanged returns at once. Code sets it around AppTheme writes that come
    /// with their own theme handling, so the handler does not clear the active custom theme or
    /// reload the editor palette.
    /// </summary>
    private bool _suppressAppThemeCallback;

    /// <summary>
    /// Each field becomes a generated property whose setter calls the matching On...Changed handler
    /// below, but only when the new value differs from the current one.
    /// </summary>
    [ObservableProperty] private bool _runOnStartup;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _rememberLastProfile;
    [ObservableProperty] private bool _adminEnabled;
    [ObservableProperty] private bool _lightweightStartupEnabled;
    [ObservableProperty] private int _lightweightStartupDelaySeconds;
    [ObservableProperty] private bool _featureTooltipsEnabled;
    [ObservableProperty] private bool _isExpertMode;
    [ObservableProperty] private bool _expertActivationRequired;
    [ObservableProperty] private bool _expertActivated;
    [ObservableProperty] private string _expertActivationStatus = "";
    [ObservableProperty] private string _licenseKeyInput = "";

    [ObservableProperty] private int _passiveCooldown;

    [ObservableProperty] private int _balancedCooldown;

    [ObservableProperty] private int _aggressiveCooldown;

    [ObservableProperty] private int _passiveRamThreshold;

    [ObservableProperty] private int _balancedRamThreshold;

    /// <summary>
    /// Assigned by the owner of the main window; ResetWindowSizes calls it when it is set.
    /// </summary>
    public Action? ResetMainWindowSize { get; set; }

    [ObservableProperty] private bool _toastNotificationsEnabled;
    [ObservableProperty] private int _toastDurationSeconds;
    [ObservableProperty] private bool _showSettingsSavedConfirmation;
    [ObservableProperty] private bool _experimentalFeaturesEnabled;
    [ObservableProperty] private bool _taskbarStatsEnabled;
    [ObservableProperty] private bool _taskbarStatsAlwaysOnTop;
    [ObservableProperty] private bool _leakSentinelEnabled;
    [ObservableProperty] private int _leakPassiveIntervalSec;
    [ObservableProperty] private int _leakPassiveGrowthMb;
    [ObservableProperty] private int _leakPassiveWindowSec;
    [ObservableProperty] private int _leakPassiveMaxStrikes;
    [ObservableProperty] private int _leakBalancedIntervalSec;
    [ObservableProperty] private int _leakBalancedGrowthMb;
    [ObservableProperty] private int _leakBalancedWindowSec;
    [ObservableProperty] private int _leakBalancedMaxStrikes;
    [ObservableProperty] private int _leakAggressiveIntervalSec;
    [ObservableProperty] private int _leakAggressiveGrowthMb;
    [ObservableProperty] private int _leakAggressiveWindowSec;
    [ObservableProperty] private int _leakAggressiveMaxStrikes;
    [ObservableProperty] private bool _leakPassiveKillEnabled;
    [ObservableProperty] private bool _leakBalancedKillEnabled;
    [ObservableProperty] private bool _leakAggressiveKillEnabled;
    [ObservableProperty] private int _leakMemoryLimitPercent;

    [ObservableProperty] private int _settingsMenuSection;

    [ObservableProperty] private int _gaugeStyle;

    [ObservableProperty] private int _layoutProfilePreset;

    [ObservableProperty] private int _appTheme;

    /// <summary>
    /// Sorted view of the saved custom themes for binding, rebuilt by RefreshCustomThemes; it stays
    /// empty in the Basic edition.
    /// </summary>
    public ObservableCollection<CustomUserTheme> CustomUserThemes { get; } = [];

    /// <summary>
    /// Name of the custom theme picked in the list. The apply, load and delete commands look it up
    /// case-insensitively in the saved themes.
    /// </summary>
    [ObservableProperty] private string? _selectedCustomThemeName;
    /// <summary>
    /// The NewTheme fields make up the theme editor. The starting colours are the same as the
    /// default palette in LoadBuiltInThemeDefaults and the fallbacks NormalizeHex gets in
    /// SaveCustomTheme.
    /// </summary>
    [ObservableProperty] private string _newThemeName = string.Empty;
    [ObservableProperty] private int _newThemeBaseTheme;
    [ObservableProperty] private string _newThemeColorBackground = "#151D30";
    [ObservableProperty] private string _newThemeColorSurface = "#263854";
    [ObservableProperty] private string _newThemeColorBorder = "#405878";
    [ObservableProperty] private string _newThemeColorTextPrimary = "#F8FAFC";
    [ObservableProperty] private string _newThemeColorTextMuted = "#A0B4CC";
    [ObservableProperty] private string _newThemeColorAccentBlue = "#3B9EFF";
    [ObservableProperty] private string _newThemeColorAccentGreen = "#34D880";
    [ObservableProperty] private string _newThemeColorAccentRed = "#FF7B50";
    [ObservableProperty] private string _newThemeColorAccentAmber = "#FFCC33";
    [ObservableProperty] private string _newThemeColorAccentPurple = "#6B91FF";
    [ObservableProperty] private string _newThemeColorAccentCyan = "#20D8F0";
    [ObservableProperty] private string _newThemeColorAccentTeal = "#50DEB0";
    [ObservableProperty] private string? _newThemeSkinImagePath;
    /// <summary>
    /// Skin mode index as used by FromSkinModeName and ToSkinModeName, where 1 is "Fit".
    /// </summary>
    [ObservableProperty] private int _newThemeSkinMode = 1;
    [ObservableProperty] private double _newThemeSkinScale = 1.0;
    [ObservableProperty] private int _newThemeSkinToneAdjust;
    [ObservableProperty] private bool _newThemeApplySkinToBackgrounds = true;
    [ObservableProperty] private bool _newThemeApplySkinToPanels;

    [ObservableProperty] private int _graphUpdateIntervalMs;

    /// <summary>
    /// Drives the saved banner. Save sets it, and the timer tick clears it.
    /// </summary>
    [ObservableProperty] private bool _savedIndicatorVisible;

    /// <summary>
    /// The backing fields are assigned directly so that no change handler runs while loading, so
    /// loading alone does not save or raise events. The edition policy, theme list and profile
    /// manager push then run in a set order.
    /// </summary>
    public SettingsViewModel(ProfileManager profileManager)
    {
        _profileManager = profileManager;
        _settings = SettingsService.Load();

        // Direct field writes skip the generated setters, so this copy stays as loaded until a
        // property is changed later.
        _runOnStartup = _settings.RunOnStartup;
        _minimizeToTray = _settings.MinimizeToTray;
        _rememberLastProfile = _settings.RememberLastProfile;
        _adminEnabled = _settings.AdminEnabled;
        _lightweightStartupEnabled = _settings.LightweightStartupEnabled;
        // The same 5 to 30 second range as OnLightweightStartupDelaySecondsChanged, so a stored
        // value of 60 loads as 30.
        _lightweightStartupDelaySeconds = Math.Clamp(_settings.LightweightStartupDelaySeconds, StartupDelayMinSec, StartupDelayMaxSec);
        _featureTooltipsEnabled = _settings.FeatureTooltipsEnabled;

        _passiveCooldown = _settings.PassiveCooldownSeconds;
        _balancedCooldown = _settings.BalancedCooldownSeconds;
        _aggressiveCooldown = _settings.AggressiveCooldownSeconds;
        _passiveRamThreshold = _settings.PassiveRamThreshold;
        _balancedRamThreshold = _settings.BalancedRamThreshold;
        _toastNotificationsEnabled = _settings.ToastNotificationsEnabled;
        _toastDurationSeconds = _settings.ToastDurationSeconds;
        _showSettingsSavedConfirmation = _settings.ShowSettingsSavedConfirmation;
        _experimentalFeaturesEnabled = _settings.ExperimentalFeaturesEnabled;
        _taskbarStatsEnabled = _settings.TaskbarStatsEnabled;
        _taskbarStatsAlwaysOnTop = _settings.TaskbarStatsAlwaysOnTop;
        _leakSentinelEnabled = _settings.LeakSentinelEnabled;
        // Stored leak values are clamped to the same ranges the handlers use. For example, a
        // stored interval of 2 seconds loads as 5, but the file keeps 2 until some leak setting is
        // saved.
        _leakPassiveIntervalSec = Math.Clamp(_settings.LeakPassiveIntervalSec, LeakIntervalMinSec, LeakIntervalMaxSec);
        _leakPassiveGrowthMb = Math.Clamp(_settings.LeakPassiveGrowthMb, LeakGrowthMinMb, LeakGrowthMaxMb);
        _leakPassiveWindowSec = Math.Clamp(_settings.LeakPassiveWindowSec, LeakWindowMinSec, LeakWindowMaxSec);
        _leakPassiveMaxStrikes = Math.Clamp(_settings.LeakPassiveMaxStrikes, LeakStrikesMin, LeakStrikesMax);
        _leakBalancedIntervalSec = Math.Clamp(_settings.LeakBalancedIntervalSec, LeakIntervalMinSec, LeakIntervalMaxSec);
        _leakBalancedGrowthMb = Math.Clamp(_settings.LeakBalancedGrowthMb, LeakGrowthMinMb, LeakGrowthMaxMb);
        _leakBalancedWindowSec = Math.Clamp(_settings.LeakBalancedWindowSec, LeakWindowMinSec, LeakWindowMaxSec);
        _leakBalancedMaxStrikes = Math.Clamp(_settings.LeakBalancedMaxStrikes, LeakStrikesMin, LeakStrikesMax);
        _leakAggressiveIntervalSec = Math.Clamp(_settings.LeakAggressiveIntervalSec, LeakIntervalMinSec, LeakIntervalMaxSec);
        _leakAggressiveGrowthMb = Math.Clamp(_settings.LeakAggressiveGrowthMb, LeakGrowthMinMb, LeakGrowthMaxMb);
        _leakAggressiveWindowSec = Math.Clamp(_settings.LeakAggressiveWindowSec, LeakWindowMinSec, LeakWindowMaxSec);
        _leakAggressiveMaxStrikes = Math.Clamp(_settings.LeakAggressiveMaxStrikes, LeakStrikesMin, LeakStrikesMax);
        _leakPassiveKillEnabled = _settings.LeakPassiveKillEnabled;
        _leakBalancedKillEnabled = _settings.LeakBalancedKillEnabled;
        _leakAggressiveKillEnabled = _settings.LeakAggressiveKillEnabled;
        _leakMemoryLimitPercent = Math.Clamp(_settings.LeakMemoryLimitPercent, LeakMemoryLimitMinPercent, LeakMemoryLimitMaxPercent);

        // The menu always opens on the first section, and the layout preset always starts at 1,
        // the only value OnLayoutProfilePresetChanged keeps.
        _settingsMenuSection = 0;
        _gaugeStyle = _settings.GaugeStyle;
        _layoutProfilePreset = 1;
        _appTheme = _settings.AppTheme;
        _graphUpdateIntervalMs = _settings.GraphUpdateIntervalMs;
        _newThemeBaseTheme = _settings.AppTheme;

        // Used as a one-shot timer, because the tick stops it before hiding the banner.
        _savedBannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _savedBannerTimer.Tick += (_, _) =>
        {
            _savedBannerTimer.Stop();
            SavedIndicatorVisible = false;
        };

        // The activation flags are set from the license service first. ApplyEditionPolicy below
        // may override them for the Basic edition.
        _expertActivationRequired = LicenseEntitlementService.IsExpertActivationRequired();
        _expertActivated = LicenseEntitlementService.IsExpertUnlocked(_settings);
        _licenseKeyInput = _settings.ExpertLicenseKey ?? "";
        // Status text is chosen in order: activated, then activation required (Basic mode), then
        // not required.
        _expertActivationStatus = _expertActivated
            ? "PPO Expert is activated on this PC."
            : _expertActivationRequired
            ? "Running in Basic mode. Enter your PPO Expert key below to unlock Expert features."
            : "This build does not require activation on this channel.";
        // Must run before the selected custom theme is copied below. In the Basic edition it
        // clears ActiveCustomThemeName, and that cleared value is what gets copied.
        ApplyEditionPolicy();

        // Builds the list before the selection is set, so a saved active name can match an item
        // that is already there.
        RefreshCustomThemes();
        _selectedCustomThemeName = _settings.ActiveCustomThemeName;
        // Fills the editor with the palette of the loaded built-in theme. Any saved active custom
        // theme is not loaded into the editor here.
        LoadBuiltInThemeDefaults(_newThemeBaseTheme);

        // No change handler ran while the fields were loaded, so the loaded cooldowns and RAM
        // thresholds are sent to the profile manager here once.
        PushPerformanceSettings();
    }

    /// <summary>
    /// Raised after the matching setting has been saved, carrying the new value. In the Basic
    /// edition the taskbar events are never raised, because their handlers return first.
    /// </summary>
    public event EventHandler<bool>? FeatureTooltipsEnabledChanged;
    public event EventHandler<bool>? TaskbarStatsEnabledChanged;
    public event EventHandler<bool>? TaskbarStatsAlwaysOnTopChanged;
    public event EventHandler<bool>? LeakSentinelEnabledChanged;
    /// <summary>
    /// Raised after any leak preset field is saved; listeners reread the values from their own
    /// source.
    /// </summary>
    public event EventHandler? LeakSentinelPresetsChanged;

    /// <summary>
    /// Copies every leak preset field into the settings together, not just the one that changed,
    /// then saves once and raises one event. Each leak handler calls it only after its value has
    /// passed the range check.
    /// </summary>
    private void SaveLeakPreset()
    {
        _settings.LeakPassiveIntervalSec = LeakPassiveIntervalSec;
        _settings.LeakPassiveGrowthMb = LeakPassiveGrowthMb;
        _settings.LeakPassiveWindowSec = LeakPassiveWindowSec;
        _settings.LeakPassiveMaxStrikes = LeakPassiveMaxStrikes;
        _settings.LeakBalancedIntervalSec = LeakBalancedIntervalSec;
        _settings.LeakBalancedGrowthMb = LeakBalancedGrowthMb;
        _settings.LeakBalancedWindowSec = LeakBalancedWindowSec;
        _settings.LeakBalancedMaxStrikes = LeakBalancedMaxStrikes;
        _settings.LeakAggressiveIntervalSec = LeakAggressiveIntervalSec;
        _settings.LeakAggressiveGrowthMb = LeakAggressiveGrowthMb;
        _settings.LeakAggressiveWindowSec = LeakAggressiveWindowSec;
        _settings.LeakAggressiveMaxStrikes = LeakAggressiveMaxStrikes;
        _settings.LeakPassiveKillEnabled = LeakPassiveKillEnabled;
        _settings.LeakBalancedKillEnabled = LeakBalancedKillEnabled;
        _settings.LeakAggressiveKillEnabled = LeakAggressiveKillEnabled;
        _settings.LeakMemoryLimitPercent = LeakMemoryLimitPercent;

        Save();
        LeakSentinelPresetsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised from OnGaugeStyleChanged with the new style after it has been saved.
    /// </summary>
    public event EventHandler<int>? GaugeStyleChanged;

    /// <summary>
    /// Applies a built-in theme even when it is already the current AppTheme. In that case the
    /// property setter would not fire OnAppThemeChanged, so the same steps are repeated here.
    /// </summary>
    public void SelectBuiltInTheme(int value)
    {
        int clamped = ClampBuiltInThemeForEdition(value);
        _settings.AppTheme = clamped;
        _settings.ActiveCustomThemeName = null;
        // When the value differs, setting AppTheme runs OnAppThemeChanged, which clears the custom
        // selection, reloads the editor, saves and applies. The return avoids doing all of that
        // twice.
        if (AppTheme != clamped)
        {
            AppTheme = clamped;
            return;
        }

        // Same-theme path: for example, AppTheme is 1 with a custom theme active and the user
        // picks built-in 1. The setting was cleared above, and here the selection and editor are
        // reset before the theme is saved and applied.
        SelectedCustomThemeName = null;
        NewThemeBaseTheme = clamped;
        LoadBuiltInThemeDefaults(clamped);
        Save();
        App.ApplyTheme(_settings);
    }

    /// <summary>
    /// GraphUpdateIntervalChanged carries the clamped interval. StartupMonitoringOptionsChanged
    /// carries both the enabled flag and the delay on every change of either one.
    /// </summary>
    public event EventHandler<int>? GraphUpdateIntervalChanged;
    public event EventHandler<StartupMonitoringOptions>? StartupMonitoringOptionsChanged;

    /// <summary>
    /// Changes the registry Run entry before the setting is stored. If ApplyStartup throws, the
    /// setting is not saved.
    /// </summary>
    partial void OnRunOnStartupChanged(bool value)
    {
        ApplyStartup(value);
        _settings.RunOnStartup = value;
        Save();
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        _settings.MinimizeToTray = value;
        Save();
    }

    /// <summary>
    /// Turning this on records the profile the engine is running now. Turning it off leaves the
    /// last recorded profile in the settings.
    /// </summary>
    partial void OnRememberLastProfileChanged(bool value)
    {
        _settings.RememberLastProfile = value;
        if (value)
            _settings.ActiveProfile = (int)_profileManager.ActiveProfile;
        Save();
    }

    /// <summary>
    /// Marks the admin choice as made by the user and saves it before any restart prompt. A later
    /// restart therefore starts with the new value.
    /// </summary>
    partial void OnAdminEnabledChanged(bool value)
    {
        _settings.AdminEnabled = value;
        _settings.RememberAdminPreference = true;
        _settings.HasShownAdminPrompt = true;
        Save();

        // A restart prompt appears only when admin mode is turned on while the process is not
        // elevated. Turning it off, or turning it on while already elevated, only saves.
        if (value && !App.IsElevated)
        {
            var result = MessageBox.Show(
                "Admin privileges require an app restart.\nRestart now?",
                "Restart Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The "runas" verb with shell execute asks Windows to start a new elevated
                    // copy of the same executable. This copy then shuts down.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Environment.ProcessPath!,
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                    Application.Current.Shutdown();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Starting the process throws Win32Exception when the elevation prompt is
                    // declined. The setting is turned off and written, then the property is reset.
                    // That reset runs this handler again with false, which saves once more and
                    // shows no prompt.
                    _settings.AdminEnabled = false;
                    SettingsService.Save(_settings);
                    AdminEnabled = false;
                }
            }
        }
    }

    /// <summary>
    /// The event sends the current delay along with the new flag, so listeners always get a full
    /// set of options.
    /// </summary>
    partial void OnLightweightStartupEnabledChanged(bool value)
    {
        _settings.LightweightStartupEnabled = value;
        Save();
        StartupMonitoringOptionsChanged?.Invoke(this, new StartupMonitoringOptions(
            value,
            LightweightStartupDelaySeconds));
    }

    /// <summary>
    /// The clamp keeps the delay within 5 to 30 seconds and writes the clamped value back when
    /// needed.
    /// </summary>
    partial void OnLightweightStartupDelaySecondsChanged(int value)
    {
        var clamped = Math.Clamp(value, StartupDelayMinSec, StartupDelayMaxSec);
        // Writing the clamped value back runs this handler again, and that second pass saves and
        // notifies, so the out-of-range pass must return without saving. The allowed range is 5 to
        // 30 seconds.
        if (clamped != value)
        {
            LightweightStartupDelaySeconds = clamped;
            return;
        }

        _settings.LightweightStartupDelaySeconds = clamped;
        Save();
        StartupMonitoringOptionsChanged?.Invoke(this, new StartupMonitoringOptions(
            LightweightStartupEnabled,
            clamped));
    }

    /// <summary>
    /// The flag is saved before the event is raised, so listeners that read settings see the new
    /// value.
    /// </summary>
    partial void OnFeatureTooltipsEnabledChanged(bool value)
    {
        _settings.FeatureTooltipsEnabled = value;
        Save();
        FeatureTooltipsEnabledChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Each cooldown or RAM threshold change saves, then sends all five performance values to the
    /// profile manager, not only the one that changed.
    /// </summary>
    partial void OnPassiveCooldownChanged(int value)
    {
        _settings.PassiveCooldownSeconds = value;
        Save();
        PushPerformanceSettings();
    }

    partial void OnBalancedCooldownChanged(int value)
    {
        _settings.BalancedCooldownSeconds = value;
        Save();
        PushPerformanceSettings();
    }

    partial void OnAggressiveCooldownChanged(int value)
    {
        _settings.AggressiveCooldownSeconds = value;
        Save();
        PushPerformanceSettings();
    }

    partial void OnPassiveRamThresholdChanged(int value)
    {
        _settings.PassiveRamThreshold = value;
        Save();
        PushPerformanceSettings();
    }

    partial void OnBalancedRamThresholdChanged(int value)
    {
        _settings.BalancedRamThreshold = value;
        Save();
        PushPerformanceSettings();
    }

    /// <summary>
    /// Toast settings are only stored; nothing here pushes them to a running notifier.
    /// </summary>
    partial void OnToastNotificationsEnabledChanged(bool value)
    {
        _settings.ToastNotificationsEnabled = value;
        Save();
    }

    partial void OnToastDurationSecondsChanged(int value)
    {
        _settings.ToastDurationSeconds = value;
        Save();
    }

    /// <summary>
    /// Saves through SettingsService instead of Save, so this toggle never shows the saved banner.
    /// It still copies over fields saved elsewhere first.
    /// </summary>
    partial void OnShowSettingsSavedConfirmationChanged(bool value)
    {
        _settings.ShowSettingsSavedConfirmation = value;
        CarryOverSettingsSavedElsewhere();
        SettingsService.Save(_settings);
    }

    /// <summary>
    /// In the Basic edition a true value is forced back to false, and that second run returns at
    /// once. So nothing is saved here and the settings copy keeps its value.
    /// </summary>
    partial void OnExperimentalFeaturesEnabledChanged(bool value)
    {
        if (AppFlavor.IsBasic)
        {
            if (value)
                ExperimentalFeaturesEnabled = false;
            return;
        }

        _settings.ExperimentalFeaturesEnabled = value;
        Save();
        // In Expert, turning experimental features off also turns off both taskbar options through
        // their properties. Each of those saves and raises its own event.
        if (!value)
        {
            TaskbarStatsEnabled = false;
            TaskbarStatsAlwaysOnTop = false;
        }
    }

    /// <summary>
    /// Same Basic-edition lock as for experimental features: true is reverted and nothing is saved
    /// or raised.
    /// </summary>
    partial void OnTaskbarStatsEnabledChanged(bool value)
    {
        if (AppFlavor.IsBasic)
        {
            if (value)
                TaskbarStatsEnabled = false;
            return;
        }

        _settings.TaskbarStatsEnabled = value;
        Save();
        TaskbarStatsEnabledChanged?.Invoke(this, value);
    }

    partial void OnTaskbarStatsAlwaysOnTopChanged(bool value)
    {
        if (AppFlavor.IsBasic)
        {
            if (value)
                TaskbarStatsAlwaysOnTop = false;
            return;
        }

        _settings.TaskbarStatsAlwaysOnTop = value;
        Save();
        TaskbarStatsAlwaysOnTopChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Saves the flag and raises the event; the preset values are left as they are.
    /// </summary>
    partial void OnLeakSentinelEnabledChanged(bool value)
    {
        _settings.LeakSentinelEnabled = value;
        Save();
        LeakSentinelEnabledChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Leak handlers follow one pattern. An out-of-range value is written back clamped, which runs
    /// the handler again, and only that in-range pass saves. For example, 400 seconds becomes 300,
    /// then the whole preset is saved once.
    /// </summary>
    partial void OnLeakPassiveIntervalSecChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakIntervalMinSec, LeakIntervalMaxSec);
        if (clamped != value)
        {
            LeakPassiveIntervalSec = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakPassiveGrowthMbChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakGrowthMinMb, LeakGrowthMaxMb);
        if (clamped != value)
        {
            LeakPassiveGrowthMb = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakPassiveWindowSecChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakWindowMinSec, LeakWindowMaxSec);
        if (clamped != value)
        {
            LeakPassiveWindowSec = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakPassiveMaxStrikesChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakStrikesMin, LeakStrikesMax);
        if (clamped != value)
        {
            LeakPassiveMaxStrikes = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakBalancedIntervalSecChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakIntervalMinSec, LeakIntervalMaxSec);
        if (clamped != value)
        {
            LeakBalancedIntervalSec = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakBalancedGrowthMbChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakGrowthMinMb, LeakGrowthMaxMb);
        if (clamped != value)
        {
            LeakBalancedGrowthMb = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakBalancedWindowSecChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakWindowMinSec, LeakWindowMaxSec);
        if (clamped != value)
        {
            LeakBalancedWindowSec = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakBalancedMaxStrikesChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakStrikesMin, LeakStrikesMax);
        if (clamped != value)
        {
            LeakBalancedMaxStrikes = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakAggressiveIntervalSecChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakIntervalMinSec, LeakIntervalMaxSec);
        if (clamped != value)
        {
            LeakAggressiveIntervalSec = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakAggressiveGrowthMbChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakGrowthMinMb, LeakGrowthMaxMb);
        if (clamped != value)
        {
            LeakAggressiveGrowthMb = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakAggressiveWindowSecChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakWindowMinSec, LeakWindowMaxSec);
        if (clamped != value)
        {
            LeakAggressiveWindowSec = clamped;
            return;
        }
        SaveLeakPreset();
    }

    partial void OnLeakAggressiveMaxStrikesChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakStrikesMin, LeakStrikesMax);
        if (clamped != value)
        {
            LeakAggressiveMaxStrikes = clamped;
            return;
        }
        SaveLeakPreset();
    }

    /// <summary>
    /// Kill toggles have no range, so each change saves the whole preset straight away.
    /// </summary>
    partial void OnLeakPassiveKillEnabledChanged(bool value)
    {
        SaveLeakPreset();
    }

    partial void OnLeakBalancedKillEnabledChanged(bool value)
    {
        SaveLeakPreset();
    }

    partial void OnLeakAggressiveKillEnabledChanged(bool value)
    {
        SaveLeakPreset();
    }

    /// <summary>
    /// The memory limit is kept within 1 to 80 percent. Values outside the range are written back
    /// clamped, and only the in-range pass saves.
    /// </summary>
    partial void OnLeakMemoryLimitPercentChanged(int value)
    {
        var clamped = Math.Clamp(value, LeakMemoryLimitMinPercent, LeakMemoryLimitMaxPercent);
        if (clamped != value)
        {
            LeakMemoryLimitPercent = clamped;
            return;
        }
        SaveLeakPreset();
    }

    /// <summary>
    /// Gauge style is stored without a range check and raised as is.
    /// </summary>
    partial void OnGaugeStyleChanged(int value)
    {
        _settings.GaugeStyle = value;
        Save();
        GaugeStyleChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Only preset 1 is allowed. Any other value is set back to 1, and that second run does nothing
    /// because the value is then 1.
    /// </summary>
    partial void OnLayoutProfilePresetChanged(int value)
    {
        if (value != 1)
            LayoutProfilePreset = 1;
    }

    /// <summary>
    /// Handles theme changes made through the bound AppTheme property. Code that sets AppTheme
    /// while applying a custom theme raises the suppress flag first.
    /// </summary>
    partial void OnAppThemeChanged(int value)
    {
        if (_suppressAppThemeCallback)
            return;

        // In the Basic edition the clamp range is 0 to 2. Picking 3 writes 2 back, and the second
        // run applies theme 2.
        var clamped = ClampBuiltInThemeForEdition(value);
        if (clamped != value)
        {
            AppTheme = clamped;
            return;
        }

        // Choosing a built-in theme always ends any active custom theme. The editor is reset to
        // that theme's palette before it is saved and applied.
        _settings.AppTheme = clamped;
        _settings.ActiveCustomThemeName = null;
        SelectedCustomThemeName = null;
        NewThemeBaseTheme = clamped;
        LoadBuiltInThemeDefaults(clamped);
        Save();
        App.ApplyTheme(_settings);
    }

    /// <summary>
    /// The clamped value is what gets saved and raised, but the property is not written back. For
    /// example, 20 is stored and sent as 50 while the property still shows 20.
    /// </summary>
    partial void OnGraphUpdateIntervalMsChanged(int value)
    {
        var clamped = Math.Clamp(value, 50, 5000);
        _settings.GraphUpdateIntervalMs = clamped;
        Save();
        GraphUpdateIntervalChanged?.Invoke(this, clamped);
    }

    /// <summary>
    /// Both resets apply only to windows that exist. The settings window gets a fixed 560 by 620
    /// size if one is open.
    /// </summary>
    [RelayCommand]
    private void ResetWindowSizes()
    {
        // Reset main window
        ResetMainWindowSize?.Invoke();
        
        // Reset Settings window if open
        if (Application.Current.Windows.OfType<Views.SettingsWindow>().FirstOrDefault() is Views.SettingsWindow settingsWindow)
        {
            settingsWindow.Width = 560;
            settingsWindow.Height = 620;
        }
    }

    /// <summary>
    /// Each assignment goes through its handler, so every value that changes is saved and acted on.
    /// For example, RunOnStartup false removes the Run registry entry.
    /// </summary>
    [RelayCommand]
    private void ResetGeneral()
    {
        RunOnStartup = false;
        MinimizeToTray = true;
        RememberLastProfile = true;
        LightweightStartupEnabled = true;
        LightweightStartupDelaySeconds = 15;
        FeatureTooltipsEnabled = true;
    }

    /// <summary>
    /// Up to five handlers run here. Each one saves and sends the full performance set to the
    /// profile manager.
    /// </summary>
    [RelayCommand]
    private void ResetProfiles()
    {
        PassiveCooldown = 30;
        BalancedCooldown = 30;
        AggressiveCooldown = 30;
        PassiveRamThreshold = 80;
        BalancedRamThreshold = 60;
    }

    /// <summary>
    /// Resets the toast settings through their handlers. The ShowSettingsSavedConfirmation handler
    /// never shows the banner for its own change.
    /// </summary>
    [RelayCommand]
    private void ResetNotifications()
    {
        ToastNotificationsEnabled = true;
        ToastDurationSeconds = 3;
        ShowSettingsSavedConfirmation = true;
    }

    /// <summary>
    /// Asks before opening the upgrade page. Shell execute hands the web address to the default
    /// browser, and any failure to start it shows the address in a message box instead.
    /// </summary>
    [RelayCommand]
    private void OpenExpertUpgrade()
    {
        var proceed = MessageBox.Show(
            "Open the PPO section on your website tools page to purchase an Expert key?",
            "Upgrade to PPO Expert",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (proceed != MessageBoxResult.Yes)
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://samplevendor.example/tools/#ppo",
                UseShellExecute = true
            });
        }
        catch
        {
            MessageBox.Show(
                "Unable to open browser automatically.\n\nPlease visit:\nhttps://samplevendor.example/tools/#ppo",
                "Upgrade to PPO Expert",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Checks a license key with LicenseActivationService and, if the check passes, saves it and
    /// offers a restart. The status text changes at each step so the view can show progress.
    /// </summary>
    [RelayCommand]
    private async Task ActivateExpertKeyAsync()
    {
        // When activation is not required, the key is not checked or saved.
        if (!ExpertActivationRequired)
        {
            ExpertActivationStatus = "Activation is not required for this channel.";
            return;
        }

        // The key is trimmed before checking and saving, so spaces pasted around it are not
        // stored.
        var key = (LicenseKeyInput ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ExpertActivationStatus = "Please enter your PPO Expert key.";
            return;
        }

        // The status is set before the await so the view shows it while the check runs. In WPF the
        // code after the await resumes on the UI thread, where the bound properties are set.
        ExpertActivationStatus = "Validating key with Sample Vendor...";
        var result = await LicenseActivationService.ValidateAsync(key);
        if (!result.IsValid)
        {
            // A failed check shows the service's own message and leaves every setting untouched.
            ExpertActivationStatus = result.Message;
            return;
        }

        // The key, the activated flag and the UTC time of the check are saved before the restart
        // prompt. Declining the restart still keeps the activation.
        _settings.ExpertLicenseKey = key;
        _settings.ExpertLicenseActivated = true;
        _settings.ExpertLicenseValidatedUtc = DateTime.UtcNow;
        SettingsService.Save(_settings);

        // Expert is enabled for the running process at once, but the status text still asks for a
        // restart.
        AppFlavor.RuntimeExpertEnabled = true;
        ExpertActivated = true;
        ExpertActivationStatus = "Activation successful. Restart PPO to unlock Expert mode and advanced tabs.";

        var restartNow = MessageBox.Show(
            "PPO Expert is now activated. Restart now to apply Expert mode everywhere?",
            "Activation Complete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (restartNow != MessageBoxResult.Yes)
            return;

        // A new copy is started from the current executable path, and then this one shuts down. If
        // starting throws, the activation is kept and the user is told to restart manually.
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true
                });
            }
            Application.Current.Shutdown();
        }
        catch
        {
            MessageBox.Show(
                "Activation was saved, but restart could not be started automatically. Please restart PPO manually.",
                "Restart Required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Both values go through their handlers. The interval of 1000 ms is inside the 50 to 5000
    /// range, so it is saved as is.
    /// </summary>
    [RelayCommand]
    private void ResetUiOptions()
    {
        GaugeStyle = 0;
        GraphUpdateIntervalMs = 1000; // 1 sec
    }

    /// <summary>
    /// In the Basic edition the three flags are only set to false, which their handlers ignore. In
    /// Expert, experimental features are turned on first and both taskbar options are then turned
    /// off.
    /// </summary>
    [RelayCommand]
    private void ResetExperimentalFeatures()
    {
        if (AppFlavor.IsBasic)
        {
            ExperimentalFeaturesEnabled = false;
            TaskbarStatsEnabled = false;
            TaskbarStatsAlwaysOnTop = false;
            return;
        }

        ExperimentalFeaturesEnabled = true;
        TaskbarStatsEnabled = false;
        TaskbarStatsAlwaysOnTop = false;
    }

    /// <summary>
    /// Restores default leak presets through the properties. Each value that changes goes through
    /// its handler and saves the whole preset, so one reset can write the file and raise the event
    /// many times.
    /// </summary>
    [RelayCommand]
    private void ResetLeakSensitivity()
    {
        LeakSentinelEnabled = true;
        LeakPassiveIntervalSec = 60;
        LeakPassiveGrowthMb = 500;
        LeakPassiveWindowSec = 600;
        LeakPassiveMaxStrikes = 4;
        LeakBalancedIntervalSec = 30;
        LeakBalancedGrowthMb = 250;
        LeakBalancedWindowSec = 300;
        LeakBalancedMaxStrikes = 3;
        LeakAggressiveIntervalSec = 15;
        LeakAggressiveGrowthMb = 150;
        LeakAggressiveWindowSec = 180;
        LeakAggressiveMaxStrikes = 2;
        LeakPassiveKillEnabled = false;
        LeakBalancedKillEnabled = false;
        LeakAggressiveKillEnabled = false;
        LeakMemoryLimitPercent = 20;
    }

    /// <summary>
    /// Creates or overwrites the custom theme with the editor's name, then makes it the active
    /// theme and applies it. The Basic edition does nothing.
    /// </summary>
    [RelayCommand]
    private void SaveCustomTheme()
    {
        if (AppFlavor.IsBasic) return;

        // A null or blank name is refused with a message before anything changes.
        var name = (NewThemeName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Please enter a theme name before saving.", "Custom Theme",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Names match case-insensitively, so saving "Ocean" when "ocean" exists overwrites that
        // theme and renames it to "Ocean".
        var existing = _settings.CustomUserThemes.FirstOrDefault(t =>
            t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = new CustomUserTheme();
            _settings.CustomUserThemes.Add(existing);
        }

        existing.Name = name;
        // The base theme is clamped to 0 to 3 without the edition check; Basic never gets here
        // because of the early return.
        existing.BaseTheme = Math.Clamp(NewThemeBaseTheme, 0, 3);
        // Each colour is normalized, and unreadable text falls back to the default palette. For
        // example, "12345" is stored as "#151D30".
        existing.ColorBackground = NormalizeHex(NewThemeColorBackground, "#151D30");
        existing.ColorSurface = NormalizeHex(NewThemeColorSurface, "#263854");
        existing.ColorBorder = NormalizeHex(NewThemeColorBorder, "#405878");
        existing.ColorTextPrimary = NormalizeHex(NewThemeColorTextPrimary, "#F8FAFC");
        existing.ColorTextMuted = NormalizeHex(NewThemeColorTextMuted, "#A0B4CC");
        existing.ColorAccentBlue = NormalizeHex(NewThemeColorAccentBlue, "#3B9EFF");
        existing.ColorAccentGreen = NormalizeHex(NewThemeColorAccentGreen, "#34D880");
        existing.ColorAccentRed = NormalizeHex(NewThemeColorAccentRed, "#FF7B50");
        existing.ColorAccentAmber = NormalizeHex(NewThemeColorAccentAmber, "#FFCC33");
        existing.ColorAccentPurple = NormalizeHex(NewThemeColorAccentPurple, "#6B91FF");
        existing.ColorAccentCyan = NormalizeHex(NewThemeColorAccentCyan, "#20D8F0");
        existing.ColorAccentTeal = NormalizeHex(NewThemeColorAccentTeal, "#50DEB0");
        // The skin fields are stored with fixed values here rather than the editor's skin fields.
        existing.SkinImagePath = string.Empty;
        existing.SkinMode = "Fit";
        existing.SkinScale = 1.0;
        existing.SkinToneAdjust = 0;
        existing.ApplySkinToBackgrounds = false;
        existing.ApplySkinToPanels = false;

        // The base theme is set while the suppress flag is raised, so OnAppThemeChanged does not
        // clear the custom theme that is being made active.
        _settings.AppTheme = existing.BaseTheme;
        _suppressAppThemeCallback = true;
        AppTheme = existing.BaseTheme;
        _suppressAppThemeCallback = false;
        _settings.ActiveCustomThemeName = existing.Name;
        SelectedCustomThemeName = existing.Name;
        // The list is rebuilt after the selection is set so a newly added theme shows up in the
        // sorted list.
        RefreshCustomThemes();
        Save();
        App.ApplyTheme(_settings);
    }

    /// <summary>
    /// Makes the selected saved custom theme the active one and applies it. The editor is also
    /// filled from that theme. Basic does nothing, and a blank or unknown selection does nothing.
    /// </summary>
    [RelayCommand]
    private void ApplySelectedCustomTheme()
    {
        if (AppFlavor.IsBasic) return;

        if (string.IsNullOrWhiteSpace(SelectedCustomThemeName)) return;
        var selected = _settings.CustomUserThemes.FirstOrDefault(t =>
            t.Name.Equals(SelectedCustomThemeName, StringComparison.OrdinalIgnoreCase));
        if (selected is null) return;

        _settings.ActiveCustomThemeName = selected.Name;
        _settings.AppTheme = selected.BaseTheme;
        // The flag keeps OnAppThemeChanged from clearing the custom theme and reloading built-in
        // defaults into the editor.
        _suppressAppThemeCallback = true;
        AppTheme = selected.BaseTheme;
        _suppressAppThemeCallback = false;
        SeedEditorFromTheme(selected);
        Save();
        App.ApplyTheme(_settings);
    }

    /// <summary>
    /// Removes the selected custom theme from the settings and saves. If it was the active theme,
    /// the built-in theme is applied instead.
    /// </summary>
    [RelayCommand]
    private void DeleteSelectedCustomTheme()
    {
        if (AppFlavor.IsBasic) return;

        if (string.IsNullOrWhiteSpace(SelectedCustomThemeName)) return;

        // RemoveAll deletes every theme whose name matches case-insensitively. When none match,
        // the method stops before changing or saving anything.
        var removed = _settings.CustomUserThemes.RemoveAll(t =>
            t.Name.Equals(SelectedCustomThemeName, StringComparison.OrdinalIgnoreCase));
        if (removed == 0) return;

        // Only the active theme's deletion affects what is shown. Deleting another saved theme
        // leaves the current look unchanged.
        if (!string.IsNullOrWhiteSpace(_settings.ActiveCustomThemeName) &&
            _settings.ActiveCustomThemeName.Equals(SelectedCustomThemeName, StringComparison.OrdinalIgnoreCase))
        {
            _settings.ActiveCustomThemeName = null;
            App.ApplyTheme(_settings.AppTheme);
        }

        // The selection is cleared before the list is rebuilt, so the view is not left pointing at
        // a removed item.
        SelectedCustomThemeName = null;
        RefreshCustomThemes();
        Save();
    }

    /// <summary>
    /// Copies the selected theme into the editor for changes only; nothing is applied or saved.
    /// </summary>
    [RelayCommand]
    private void LoadSelectedCustomTheme()
    {
        if (AppFlavor.IsBasic) return;

        if (string.IsNullOrWhiteSpace(SelectedCustomThemeName)) return;
        var selected = _settings.CustomUserThemes.FirstOrDefault(t =>
            t.Name.Equals(SelectedCustomThemeName, StringComparison.OrdinalIgnoreCase));
        if (selected is null) return;
        SeedEditorFromTheme(selected);
    }

    /// <summary>
    /// Shared save path for the change handlers. It copies over fields saved elsewhere, writes the
    /// file and, when the user wants it, shows the saved banner.
    /// </summary>
    private void Save()
    {
        CarryOverSettingsSavedElsewhere();
        // The saved banner shows only when the file was written.
        if (!SettingsService.Save(_settings) || !ShowSettingsSavedConfirmation)
            return;

        // Restarting the timer gives each save a full two seconds of banner, so quick saves in a
        // row keep it shown.
        SavedIndicatorVisible = true;
        _savedBannerTimer.Stop();
        _savedBannerTimer.Start();
    }

    /// <summary>
    /// The dashboard, Leak Sentinel, auto-boost and window positions save their own fields straight
    /// to the file after this copy was loaded; they are taken from the file so a save here does not
    /// undo them. The remembered profile is the one the engine runs.
    /// </summary>
    private void CarryOverSettingsSavedElsewhere()
    {
        // Reads the file again on every call, so each Save reads the file once and then writes it
        // once.
        var stored = SettingsService.Load();
        // The active profile is copied from the engine only while remembering is on. Otherwise the
        // value already in the settings is kept.
        if (_settings.RememberLastProfile)
            _settings.ActiveProfile = (int)_profileManager.ActiveProfile;
        _settings.OptimizationProfileEnabled = stored.OptimizationProfileEnabled;
        _settings.ActiveLeakSensitivity = stored.ActiveLeakSensitivity;
        _settings.IsExpertMode = stored.IsExpertMode;
        _settings.AutoBoostEnabled = stored.AutoBoostEnabled;
        _settings.AutoBoostTargets = stored.AutoBoostTargets;
        _settings.WindowPositions = stored.WindowPositions;
    }

    /// <summary>
    /// Sends all five cooldown and threshold values together, so one change handler never leaves
    /// the profile manager with a mix of old and new values.
    /// </summary>
    private void PushPerformanceSettings()
    {
        _profileManager.ApplyPerformanceSettings(
            PassiveCooldown,
            BalancedCooldown,
            AggressiveCooldown,
            PassiveRamThreshold,
            BalancedRamThreshold);
    }

    /// <summary>
    /// Clears the list and, outside the Basic edition, refills it from the settings sorted by name,
    /// ignoring case. Items are added one by one, so bound views see a reset followed by adds.
    /// </summary>
    private void RefreshCustomThemes()
    {
        CustomUserThemes.Clear();
        if (AppFlavor.IsBasic)
            return;
        foreach (var theme in _settings.CustomUserThemes.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            CustomUserThemes.Add(theme);
    }

    /// <summary>
    /// Copies a saved theme into the editor, normalizing and limiting each value. A theme edited by
    /// hand in the file therefore loads into the editor within range.
    /// </summary>
    private void SeedEditorFromTheme(CustomUserTheme theme)
    {
        NewThemeName = theme.Name;
        // Base theme is clamped for the edition, so a saved 3 shows as 2 in the Basic edition.
        NewThemeBaseTheme = ClampBuiltInThemeForEdition(theme.BaseTheme);
        NewThemeColorBackground = NormalizeHex(theme.ColorBackground, "#151D30");
        NewThemeColorSurface = NormalizeHex(theme.ColorSurface, "#263854");
        NewThemeColorBorder = NormalizeHex(theme.ColorBorder, "#405878");
        NewThemeColorTextPrimary = NormalizeHex(theme.ColorTextPrimary, "#F8FAFC");
        NewThemeColorTextMuted = NormalizeHex(theme.ColorTextMuted, "#A0B4CC");
        NewThemeColorAccentBlue = NormalizeHex(theme.ColorAccentBlue, "#3B9EFF");
        NewThemeColorAccentGreen = NormalizeHex(theme.ColorAccentGreen, "#34D880");
        NewThemeColorAccentRed = NormalizeHex(theme.ColorAccentRed, "#FF7B50");
        NewThemeColorAccentAmber = NormalizeHex(theme.ColorAccentAmber, "#FFCC33");
        NewThemeColorAccentPurple = NormalizeHex(theme.ColorAccentPurple, "#6B91FF");
        NewThemeColorAccentCyan = NormalizeHex(theme.ColorAccentCyan, "#20D8F0");
        NewThemeColorAccentTeal = NormalizeHex(theme.ColorAccentTeal, "#50DEB0");
        NewThemeSkinImagePath = theme.SkinImagePath;
        // The stored mode name maps back to an index. For example, "  Crop " becomes 3, and an
        // unknown name becomes 1.
        NewThemeSkinMode = FromSkinModeName(theme.SkinMode);
        // Scale is held to 0.5 to 3.0 and tone to -60 to 60. For example, a stored scale of 5
        // loads as 3.0.
        NewThemeSkinScale = Math.Clamp(theme.SkinScale, 0.5, 3.0);
        NewThemeSkinToneAdjust = Math.Clamp(theme.SkinToneAdjust, -60, 60);
        NewThemeApplySkinToBackgrounds = theme.ApplySkinToBackgrounds;
        NewThemeApplySkinToPanels = theme.ApplySkinToPanels;
    }

    /// <summary>
    /// Puts the palette of a built-in theme into the editor and resets the skin fields. The theme
    /// number is clamped for the edition first, so Basic asking for 3 gets the Light palette.
    /// </summary>
    private void LoadBuiltInThemeDefaults(int theme)
    {
        // After clamping, the values are 0 to 3. Case 0, and any negative input clamped to 0,
        // takes the default branch.
        switch (ClampBuiltInThemeForEdition(theme))
        {
            case 1: // Dark
                NewThemeColorBackground = "#0F172A";
                NewThemeColorSurface = "#1E293B";
                NewThemeColorBorder = "#2A3441";
                NewThemeColorTextPrimary = "#F8FAFC";
                NewThemeColorTextMuted = "#B0BEC5";
                NewThemeColorAccentBlue = "#3B9EFF";
                NewThemeColorAccentGreen = "#3DDC84";
                NewThemeColorAccentRed = "#FF8A65";
                NewThemeColorAccentAmber = "#FFDD57";
                NewThemeColorAccentPurple = "#5C8AFF";
                NewThemeColorAccentCyan = "#33F5FF";
                NewThemeColorAccentTeal = "#6EDAC4";
                break;
            case 2: // Light
                NewThemeColorBackground = "#FFFFFF";
                NewThemeColorSurface = "#E4EAF4";
                NewThemeColorBorder = "#C4CED8";
                NewThemeColorTextPrimary = "#0F172A";
                NewThemeColorTextMuted = "#5C6878";
                NewThemeColorAccentBlue = "#0050C0";
                NewThemeColorAccentGreen = "#228A34";
                NewThemeColorAccentRed = "#D04828";
                NewThemeColorAccentAmber = "#C08400";
                NewThemeColorAccentPurple = "#003D96";
                NewThemeColorAccentCyan = "#008AB8";
                NewThemeColorAccentTeal = "#2E8470";
                break;
            case 3: // Cyberpunk
                NewThemeColorBackground = "#000000";
                NewThemeColorSurface = "#0A1020";
                NewThemeColorBorder = "#1C2844";
                NewThemeColorTextPrimary = "#C8D4E4";
                NewThemeColorTextMuted = "#8898AE";
                NewThemeColorAccentBlue = "#40A8FF";
                NewThemeColorAccentGreen = "#30FF7C";
                NewThemeColorAccentRed = "#FF8A66";
                NewThemeColorAccentAmber = "#FFD420";
                NewThemeColorAccentPurple = "#7AA8FF";
                NewThemeColorAccentCyan = "#00F0FF";
                NewThemeColorAccentTeal = "#40F0B0";
                break;
            default: // Dark Blue
                NewThemeColorBackground = "#151D30";
                NewThemeColorSurface = "#263854";
                NewThemeColorBorder = "#405878";
                NewThemeColorTextPrimary = "#F8FAFC";
                NewThemeColorTextMuted = "#A0B4CC";
                NewThemeColorAccentBlue = "#3B9EFF";
                NewThemeColorAccentGreen = "#34D880";
                NewThemeColorAccentRed = "#FF7B50";
                NewThemeColorAccentAmber = "#FFCC33";
                NewThemeColorAccentPurple = "#6B91FF";
                NewThemeColorAccentCyan = "#20D8F0";
                NewThemeColorAccentTeal = "#50DEB0";
                break;
        }

        // Skin defaults are the same as the editor field defaults: no image, mode 1, scale 1.0, no
        // tone change, background only.
        NewThemeSkinImagePath = null;
        NewThemeSkinMode = 1;
        NewThemeSkinScale = 1.0;
        NewThemeSkinToneAdjust = 0;
        NewThemeApplySkinToBackgrounds = true;
        NewThemeApplySkinToPanels = false;
    }

    /// <summary>
    /// Accepts six or eight hex digits, with or without a leading '#' and surrounding spaces. It
    /// returns them in upper case with one '#'. For example, " 3b9eff " gives "#3B9EFF", while
    /// "#ABC" or anything with a non-hex character gives the fallback.
    /// </summary>
    private static string NormalizeHex(string? value, string fallback)
    {
        var text = (value ?? string.Empty).Trim().TrimStart('#');
        if ((text.Length == 6 || text.Length == 8) &&
            text.All(Uri.IsHexDigit))
        {
            return "#" + text.ToUpperInvariant();
        }

        return fallback;
    }

    /// <summary>
    /// Basic allows themes 0 to 2 and other editions 0 to 3. Anything outside is pulled to the
    /// nearest bound, so -1 becomes 0.
    /// </summary>
    private int ClampBuiltInThemeForEdition(int theme)
    {
        return Math.Clamp(theme, 0, AppFlavor.IsBasic ? 2 : 3);
    }

    /// <summary>
    /// Runs once from the constructor. In the Basic edition it overrides activation state, limits
    /// the theme, turns off experimental options, drops any active custom theme and saves. Other
    /// editions return at once.
    /// </summary>
    private void ApplyEditionPolicy()
    {
        if (!AppFlavor.IsBasic)
            return;

        // Replaces the activation state the constructor worked out, so Basic always shows the
        // not-supported message.
        ExpertActivationRequired = false;
        ExpertActivated = false;
        ExpertActivationStatus = "PPO Basic does not support in-app key activation. Install PPO Expert and enter your key during setup.";

        // AppTheme is updated with the suppress flag raised, so its handler does not save or apply
        // during construction. The settings copy is then corrected directly.
        var clampedTheme = ClampBuiltInThemeForEdition(_settings.AppTheme);
        if (_settings.AppTheme != clampedTheme)
        {
            _suppressAppThemeCallback = true;
            AppTheme = clampedTheme;
            _suppressAppThemeCallback = false;
            _settings.AppTheme = clampedTheme;
        }

        // These go through the property handlers. In Basic those handlers save nothing, so the
        // options are only cleared on the view model here.
        ExperimentalFeaturesEnabled = false;
        TaskbarStatsEnabled = false;
        TaskbarStatsAlwaysOnTop = false;

        // The name is cleared in the settings and the selection. The constructor copies the
        // selection afterwards, so it stays empty.
        if (!string.IsNullOrWhiteSpace(_settings.ActiveCustomThemeName))
        {
            _settings.ActiveCustomThemeName = null;
            SelectedCustomThemeName = null;
        }

        // Writes directly, with no copying of fields saved elsewhere and no banner, because it
        // runs during construction.
        SettingsService.Save(_settings);
    }

    /// <summary>
    /// Lets the user pick one existing image and accepts it only if it is at least 1920 by 1080.
    /// The path goes into the editor only; nothing is saved here.
    /// </summary>
    [RelayCommand]
    private void BrowseSkinImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Theme Skin Image",
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.webp",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and only true means a file was chosen. Cancel and a
        // null result both end here.
        if (dialog.ShowDialog() != true) return;

        // Files that are too small and files that cannot be read get the same message.
        if (!TryValidateSkinResolution(dialog.FileName, out var width, out var height))
        {
            MessageBox.Show(
                "Image resolution must be at least 1920x1080.",
                "Theme Skin",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        NewThemeSkinImagePath = dialog.FileName;
        MessageBox.Show(
            $"Skin selected ({width}x{height}).",
            "Theme Skin",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns true only when the first frame of the image is at least 1920 by 1080. Any error
    /// while opening or decoding counts as invalid rather than being passed on.
    /// </summary>
    private static bool TryValidateSkinResolution(string path, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            using var stream = File.OpenRead(path);
            // DelayCreation decodes the pixel size without loading the full image. The stream is
            // disposed when the method returns.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            var frame = decoder.Frames.FirstOrDefault();
            if (frame is null)
                return false;

            width = frame.PixelWidth;
            height = frame.PixelHeight;
            // Width and height are set before the size test, so an image that is too small still
            // reports its real size. On an exception they may be left at zero.
            return width >= 1920 && height >= 1080;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies a usable skin image into the per-user roaming app-data folder and returns the new
    /// path. A blank path, a missing file or an image that is too small gives an empty string.
    /// </summary>
    private static string SaveSkinImageIfAny(string? inputPath, string themeName)
    {
        if (string.IsNullOrWhiteSpace(inputPath))
            return string.Empty;

        var source = inputPath.Trim();
        if (!File.Exists(source))
            return string.Empty;

        if (!TryValidateSkinResolution(source, out _, out _))
            return string.Empty;

        // Creates the folder if needed; Directory.CreateDirectory does nothing when it already
        // exists.
        var storageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuabeToOptimizer",
            "ThemeSkins");
        Directory.CreateDirectory(storageDir);

        // A file already inside the storage folder is returned where it is instead of being copied
        // again. The check is a case-insensitive prefix match on the full path.
        var fullSource = Path.GetFullPath(source);
        if (fullSource.StartsWith(storageDir, StringComparison.OrdinalIgnoreCase))
            return fullSource;

        var extension = Path.GetExtension(source);
        // Only letters, digits, '-' and '_' are kept from the theme name. For example, "My Theme!"
        // becomes "MyTheme", and a name with none of these becomes "theme".
        var safeName = string.Concat(themeName.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_'));
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = "theme";

        // A GUID in "N" format adds 32 hex digits, so every copy gets a new name, for example
        // "MyTheme_<32 digits>.png". Copying with overwrite off therefore does not replace an
        // existing skin.
        var fileName = $"{safeName}_{Guid.NewGuid():N}{extension}";
        var destination = Path.Combine(storageDir, fileName);
        File.Copy(source, destination, overwrite: false);
        return destination;
    }

    /// <summary>
    /// Maps an editor index to the stored mode name, the reverse of FromSkinModeName. The index is
    /// clamped first, so 9 becomes 5, "Stretch", and -2 becomes 0, "Fill".
    /// </summary>
    private static string ToSkinModeName(int mode)
    {
        return Math.Clamp(mode, 0, 5) switch
        {
            0 => "Fill",
            1 => "Fit",
            2 => "Repeat",
            3 => "Crop",
            4 => "Scale",
            5 => "Stretch",
            _ => "Fit",
        };
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. Null, blank and unknown names all give 1, the
    /// "Fit" index.
    /// </summary>
    private static int FromSkinModeName(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
            return 1;

        return mode.Trim().ToLowerInvariant() switch
        {
            "fill" => 0,
            "fit" => 1,
            "repeat" => 2,
            "crop" => 3,
            "scale" => 4,
            "stretch" => 5,
            _ => 1
        };
    }

    /// <summary>
    /// Adds or removes this app's entry under the current user's Run key, which Windows reads at
    /// sign-in.
    /// </summary>
    private static void ApplyStartup(bool enable)
    {
        // The key is opened for writing. If it cannot be found, the method returns without
        // changes.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        if (key is null) return;

        // The path is quoted so a folder name with spaces still runs. Deleting ignores a missing
        // entry, so turning startup off twice does not throw.
        if (enable)
            key.SetValue("QuabeToOptimizer", $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue("QuabeToOptimizer", throwOnMissingValue: false);
    }
}

using System.Windows;
using System.Windows.Threading;
using QuabeTo.Engine.Profiles;
using QuabeTo.UI.ViewModels;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace QuabeTo.UI;

/// <summary>
/// The program's icon in the notification area: it opens the window again and exits the program,
/// its text tells whether a profile is running, and it shows a toast for each optimization run
/// while toasts are on. While MinimizeToTray is on, minimizing hides the window to it.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Window _window;
    private readonly SettingsViewModel _settings;
    private readonly ProfileManager _profileManager;
    private readonly DispatcherTimer _toastTimer = new();

    public TrayIcon(Window window, SettingsViewModel settings, ProfileManager profileManager)
    {
        _window = window;
        _settings = settings;
        _profileManager = profileManager;

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open PPO", null, (_, _) => ShowWindow());
        menu.Items.Add("Exit", null, (_, _) => Application.Current.Shutdown());
        _icon = new Forms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => ShowWindow();

        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Minimized && _settings.MinimizeToTray)
                window.Hide();
        };

        // The engine raises these on its own threads.
        profileManager.ProfileChanged += (_, _) => OnUiThread(UpdateText);
        profileManager.OptimizationEnabledChanged += (_, _) => OnUiThread(UpdateText);
        profileManager.OptimizationCompleted += (_, evt) => OnUiThread(() => ShowToast(evt));

        // A toast stays up for the chosen time, then is taken down.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            _icon.Visible = false;
            _icon.Visible = true;
        };
        UpdateText();
    }

    private void OnUiThread(Action action) => _window.Dispatcher.BeginInvoke(action);

    private void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void UpdateText() =>
        _icon.Text = _profileManager.IsOptimizationEnabled
            ? $"{AppFlavor.ProductName}: {_profileManager.ActiveProfile} profile running"
            : $"{AppFlavor.ProductName}: no profile running";

    private void ShowToast(OptimizationEvent evt)
    {
        if (!_settings.ToastNotificationsEnabled)
            return;

        var duration = TimeSpan.FromSeconds(_settings.ToastDurationSeconds);
        _icon.ShowBalloonTip(
            (int)duration.TotalMilliseconds,
            $"{evt.Profile} optimization",
            $"{evt.RamFreedMb:F0} MB freed, {evt.ProcessesTrimmed} processes trimmed",
            Forms.ToolTipIcon.Info);
        _toastTimer.Stop();
        _toastTimer.Interval = duration;
        _toastTimer.Start();
    }

    public void Dispose()
    {
        _toastTimer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
    }
}

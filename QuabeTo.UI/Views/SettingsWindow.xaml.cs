/*
 * Restores the settings window to its saved position once its handle exists, and saves the
 * position again on close, keyed by the class name.
 */
using System.Windows;

namespace QuabeTo.UI.Views;

/// <summary>The settings form; its DataContext is the SettingsViewModel.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow() => InitializeComponent();

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowHelper.RestorePosition(this, nameof(SettingsWindow));
    }

    protected override void OnClosed(EventArgs e)
    {
        WindowHelper.SavePosition(this, nameof(SettingsWindow));
        base.OnClosed(e);
    }
}

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using QuabeTo.UI.ViewModels;
using QuabeTo.UI.Views;

namespace QuabeTo.UI;

public partial class MainWindow : Window
{
    private const double DefaultWidth = 1000;
    private const double DefaultHeight = 720;

    public MainWindow()
    {
        InitializeComponent();
        // The settings are wired only when a MainViewModel becomes the DataContext. A null
        // DataContext or one of another type leaves them untouched.
        DataContextChanged += (_, _) =>
        {
            if (ViewModel is not { } vm)
                return;
            vm.Settings.ResetMainWindowSize = ResetSize;
            SetFeatureTooltips(vm.Settings.FeatureTooltipsEnabled);
            vm.Settings.FeatureTooltipsEnabledChanged += (_, enabled) => SetFeatureTooltips(enabled);
        };
        // These three events keep the view model told whether the window is in front and whether
        // it is minimized.
        Activated += (_, _) => UpdateSamplingContext();
        Deactivated += (_, _) => UpdateSamplingContext();
        StateChanged += (_, _) => UpdateSamplingContext();
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle exists here but the window is not yet shown, so the restored position applies
        // without a visible jump.
        WindowHelper.RestorePosition(this, nameof(MainWindow));
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The position is saved before the close handlers run, so it is saved even if a handler
        // cancels the close.
        WindowHelper.SavePosition(this, nameof(MainWindow));
        base.OnClosing(e);
    }

    /// <summary>Turns the tooltips of every element in this window on or off.</summary>
    private void SetFeatureTooltips(bool enabled) => SetTooltips(this, enabled);

    private static void SetTooltips(DependencyObject element, bool enabled)
    {
        ToolTipService.SetIsEnabled(element, enabled);
        // The logical tree can hold plain strings as children, so OfType keeps only the dependency
        // objects.
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            SetTooltips(child, enabled);
    }

    private void ResetSize()
    {
        // The window is restored first so the new size shows at once instead of only being used
        // after un-maximizing.
        WindowState = WindowState.Normal;
        Width = DefaultWidth;
        Height = DefaultHeight;
    }

    // This window has no performance view, so sampling is never in its focused mode.
    private void UpdateSamplingContext() =>
        ViewModel?.UpdateSamplingContext(IsActive, WindowState == WindowState.Minimized, false);

    private void Settings_Click(object sender, RoutedEventArgs e) =>
        ShowSingle(() => new SettingsWindow { DataContext = ViewModel?.Settings });

    private void Info_Click(object sender, RoutedEventArgs e) => ShowSingle(() => new InfoWindow());

    private void AutoBoost_Click(object sender, RoutedEventArgs e) =>
        ShowSingle(() => new AutoBoostWindow { DataContext = ViewModel?.AutoBoost });

    /// <summary>Brings an open window of the kind forward, else opens a new one.</summary>
    private void ShowSingle<T>(Func<T> create) where T : Window
    {
        // OwnedWindows holds only windows whose Owner is this window. Setting Owner before Show is
        // what lets a later click find this one. A reused window keeps its first DataContext.
        var window = OwnedWindows.OfType<T>().FirstOrDefault() ?? create();
        window.Owner = this;
        window.Show();
        window.Activate();
    }
}

/*
 * Code-behind for a window that reapplies its stored screen position once its source is
 * initialized, stores it again when closed, and can be dragged by its chrome bar.
 */
using System.Windows;
using System.Windows.Input;

namespace QuabeTo.UI.Views;

public partial class AutoBoostWindow : Window
{
    public AutoBoostWindow() => InitializeComponent();

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowHelper.AddLeftEdgeResizeBlock(this);
        // The same nameof key is used in OnClosed, so a position saved there is read back here.
        WindowHelper.RestorePosition(this, nameof(AutoBoostWindow));
    }

    protected override void OnClosed(EventArgs e)
    {
        WindowHelper.SavePosition(this, nameof(AutoBoostWindow));
        base.OnClosed(e);
    }

    private void ChromeBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Code-behind that loads the control's XAML layout and nothing else.
 */
using System.Windows.Controls;

namespace QuabeTo.UI.Views;

public partial class LeakSentinelView : UserControl
{
    public LeakSentinelView() => InitializeComponent();
}

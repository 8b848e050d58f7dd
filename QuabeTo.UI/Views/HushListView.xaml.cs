/*
 * Code-behind that only loads this control's layout from XAML, with no further logic.
 */
using System.Windows.Controls;

namespace QuabeTo.UI.Views;

public partial class HushListView : UserControl
{
    public HushListView() => InitializeComponent();
}

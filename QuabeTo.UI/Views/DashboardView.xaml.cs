/*
 * Code-behind that only loads the control's XAML-defined layout and adds no logic.
 */
using System.Windows.Controls;

namespace QuabeTo.UI.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}

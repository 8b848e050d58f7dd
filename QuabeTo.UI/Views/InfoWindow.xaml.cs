/*
 * Code-behind for the information window, which trims itself to the basic edition, remembers its
 * screen position and offers an upgrade link. In the basic edition the constructor hides the
 * expert-only tabs and feature cards and shows the basic notice, the expert tag and the upgrade
 * card. The saved position is restored once the window source exists and stored again on close,
 * under one shared key. The upgrade button asks for confirmation before opening the tools page in
 * the default browser.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace QuabeTo.UI.Views
{
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();
            // This runs after InitializeComponent because the named elements exist only from then
            // on; in expert mode the XAML visibilities stay as declared.
            if (AppFlavor.IsBasic)
            {
                ExpertModeTab.Visibility = Visibility.Collapsed;
                TimelineLegendTab.Visibility = Visibility.Collapsed;
                UpdateHistoryBasicNotice.Visibility = Visibility.Visible;
                V080ExpertTag.Visibility = Visibility.Visible;
                BasicFeaturesUpgradeCard.Visibility = Visibility.Visible;
                LeakSentinelFeatureCard.Visibility = Visibility.Collapsed;
                AutoBoostFeatureCard.Visibility = Visibility.Collapsed;
                DiagnosticsFeatureCard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The position is restored here, before the window is shown. It uses the same "InfoWindow"
        /// key as SavePosition in OnClosed, so the two strings must stay identical.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WindowHelper.AddLeftEdgeResizeBlock(this);
            WindowHelper.RestorePosition(this, "InfoWindow");
        }

        protected override void OnClosed(EventArgs e)
        {
            WindowHelper.SavePosition(this, "InfoWindow");
            base.OnClosed(e);
        }

        /// <summary>
        /// DragMove needs the left button held down, which this event guarantees, so dragging the
        /// chrome bar moves the window.
        /// </summary>
        private void ChromeBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void UpgradeToExpertButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Open the PPO section on your website tools page to purchase an Expert key?",
                "Upgrade to PPO Expert",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // Any answer other than Yes, including closing the dialog, leaves without opening
            // anything.
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // UseShellExecute = true hands the address to the shell's default handler; without
                // it, Process.Start would try to run the address as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vendor.example/tools/#ppo",
                    UseShellExecute = true
                });
            }
            catch
            {
                // On any launch failure, the same address is shown so the user can open it by
                // hand.
                MessageBox.Show(
                    "Unable to open browser automatically.\n\nPlease visit:\nhttps://vendor.example/tools/#ppo",
                    "Upgrade to PPO Expert",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}

/*
 * Keeps two button rows, optimisation profile and leak sensitivity, highlighted to match the bound
 * MainViewModel, and copies the dashboard's last-run text into StatLastRun. Each DataContext
 * change moves the PropertyChanged handlers from the old view model to the new one. A click parses
 * the button's Tag as an int, pushes it into the view model and then repaints that row. The
 * selected button gets a fading gradient of its accent colour and primary text. The other buttons
 * become transparent with muted text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeTo.Engine.Profiles;
using QuabeTo.UI.ViewModels;

namespace QuabeTo.UI.Views
{
    public partial class LogsLeaksView : UserControl
    {
        // Accent colours for the leak sensitivity tiers (Low / Medium / High).
        private static readonly Color LeakLowColor = Color.FromRgb(255, 200, 0);
        private static readonly Color LeakMediumColor = Color.FromRgb(255, 112, 67);
        private static readonly Color LeakHighColor = Color.FromRgb(229, 57, 53);

        // Profile accents: Passive=green, Balanced=blue, Aggressive=orange/red.
        private static readonly Color ProfilePassiveColor = Color.FromRgb(84, 205, 181);
        private static readonly Color ProfileBalancedColor = Color.FromRgb(59, 158, 255);
        private static readonly Color ProfileAggressiveColor = Color.FromRgb(255, 112, 67);

        /// <summary>
        /// This is the view model currently subscribed to, kept so its handlers can be detached
        /// later; it is null when DataContext is not a MainViewModel, and every handler then does
        /// nothing.
        /// </summary>
        private MainViewModel? _vm;

        public LogsLeaksView()
        {
            InitializeComponent();

            // Wire runs on every DataContext change, including the first assignment.
            DataContextChanged += (_, _) => Wire();
        }

        private void Wire()
        {
            // Detaching from the previous view model first stops its notifications from reaching
            // this view after a swap.
            if (_vm != null)
            {
                _vm.Dashboard.PropertyChanged -= OnDashboardChanged;
                _vm.LeakSentinel.PropertyChanged -= OnLeakChanged;
            }

            _vm = DataContext as MainViewModel;

            if (_vm != null)
            {
                _vm.Dashboard.PropertyChanged += OnDashboardChanged;
                _vm.LeakSentinel.PropertyChanged += OnLeakChanged;
                // Highlighting waits for Loaded, and the lambda reads _vm when it fires, so it
                // paints from whichever view model is current at that moment.
                Loaded += (_, _) => RestoreHighlights();
                // The last-run text is copied at once so the stat is right before any change
                // notification arrives.
                UpdateLastRun();
            }
        }

        /// <summary>
        /// Re-apply the accent highlight encoding for both control sets from the
        /// current profile and sensitivity values.
        /// </summary>
        private void RestoreHighlights()
        {
            if (_vm == null) return;
            HighlightProfileButtons(_vm.Dashboard.SelectedProfile);
            HighlightLeakButtons(_vm.LeakSentinel.ActiveSensitivity);
        }

        private void OnDashboardChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_vm == null) return;
            // Only LastRunText changes matter here, and all other dashboard properties are
            // ignored.
            if (e.PropertyName == nameof(DashboardViewModel.LastRunText))
                UpdateLastRun();
        }

        private void OnLeakChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_vm == null) return;
            // The leak row is repainted whenever a ProfileDescription change is raised, reading
            // ActiveSensitivity fresh at that moment.
            if (e.PropertyName == nameof(LeakSentinelViewModel.ProfileDescription))
                HighlightLeakButtons(_vm.LeakSentinel.ActiveSensitivity);
        }

        private void UpdateLastRun()
        {
            if (_vm == null) return;
            StatLastRun.Text = _vm.Dashboard.LastRunText;
        }

        // ---------- Optimisation profile buttons ----------

        private void ProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be a string holding 0, 1 or 2, as HighlightProfileButtons reads it; a
            // missing or non-numeric Tag is silently ignored.
            if (_vm == null || sender is not Button btn || btn.Tag is not string tag) return;
            if (!int.TryParse(tag, out int profile)) return;

            _vm.Dashboard.SelectedProfile = profile;
            // Highlighted directly because no Dashboard property change triggers a highlight here.
            // The profile read back is the one the edition allows, so a locked Aggressive stays
            // unhighlighted.
            HighlightProfileButtons(_vm.Dashboard.SelectedProfile);
        }

        /// <summary>
        /// For example, profile 1 gives Balanced a blue gradient and primary text while Passive and
        /// Aggressive turn transparent and muted; a value outside 0 to 2 leaves all three
        /// unhighlighted.
        /// </summary>
        private void HighlightProfileButtons(int profile)
        {
            var none = Brushes.Transparent;
            // The fallback brushes apply when the theme resources cannot be found.
            var muted = TryFindResource("BrushTextMuted") as Brush ?? Brushes.Gray;
            var primary = TryFindResource("BrushTextPrimary") as Brush ?? Brushes.White;

            BtnPassive.Background = profile == 0 ? MakeGradient(ProfilePassiveColor) : none;
            BtnBalanced.Background = profile == 1 ? MakeGradient(ProfileBalancedColor) : none;
            BtnAggressive.Background = profile == 2 ? MakeGradient(ProfileAggressiveColor) : none;

            BtnPassive.Foreground = profile == 0 ? primary : muted;
            BtnBalanced.Foreground = profile == 1 ? primary : muted;
            BtnAggressive.Foreground = profile == 2 ? primary : muted;
        }

        // ---------- Leak Detector sensitivity buttons ----------

        private void LeakSensitivity_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null || sender is not Button btn || btn.Tag is not string tag) return;
            if (!int.TryParse(tag, out int level)) return;

            // The parsed level is cast without a range check, and the row is painted from the
            // clicked value rather than one read back from the view model.
            _vm.LeakSentinel.SetSensitivity((LeakSensitivity)level);
            HighlightLeakButtons(level);
        }

        /// <summary>
        /// Level 0 is Low, 1 is Medium and 2 is High, mirroring the layout of
        /// HighlightProfileButtons.
        /// </summary>
        private void HighlightLeakButtons(int level)
        {
            var none = Brushes.Transparent;
            var muted = TryFindResource("BrushTextMuted") as Brush ?? Brushes.Gray;
            var primary = TryFindResource("BrushTextPrimary") as Brush ?? Brushes.White;

            BtnLeakLow.Background = level == 0 ? MakeGradient(LeakLowColor) : none;
            BtnLeakMedium.Background = level == 1 ? MakeGradient(LeakMediumColor) : none;
            BtnLeakHigh.Background = level == 2 ? MakeGradient(LeakHighColor) : none;

            BtnLeakLow.Foreground = level == 0 ? primary : muted;
            BtnLeakMedium.Foreground = level == 1 ? primary : muted;
            BtnLeakHigh.Foreground = level == 2 ? primary : muted;
        }

        // ---------- Helpers ----------

        private static LinearGradientBrush MakeGradient(Color accent)
        {
            // The relative points (0, 0.5) to (1, 0.5) make the gradient run horizontally from the
            // left edge to the right.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            // Alpha falls from 0x60 (96/255, about 38%) at the left to 0x2C (about 17%) at 60% of
            // the width and 0x08 (about 3%) at the right edge, so the accent fades out across the
            // button.
            brush.GradientStops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0x60, accent.R, accent.G, accent.B), 0.0),
                new GradientStop(Color.FromArgb(0x2C, accent.R, accent.G, accent.B), 0.6),
                new GradientStop(Color.FromArgb(0x08, accent.R, accent.G, accent.B), 1.0)
            };
            // Freezing makes the brush read-only and spares WPF from tracking changes on it; a
            // fresh brush is built on every highlight call.
            brush.Freeze();
            return brush;
        }
    }
}

/*
 * A WPF user control offers three profiles (0, 1 and 2) as clickable cards and holds the choice in
 * an integer dependency property that binds two-way. Changes to that property and the Loaded event
 * both run UpdateVisuals. UpdateVisuals resets every card and dot, locks the third card in the
 * basic flavor, and then highlights the chosen card and dot in that profile's accent color. In the
 * basic flavor, values above 1 are clamped to 1 with SetCurrentValue, which keeps any binding in
 * place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuabeTo.UI.Controls;

public partial class ProfileSlider : UserControl
{
    /// <summary>
    /// Defaults to 0. Because it binds two-way by default, a card click flows back to the bound
    /// source, and every change triggers a redraw.
    /// </summary>
    public static readonly DependencyProperty SelectedProfileProperty =
        DependencyProperty.Register(nameof(SelectedProfile), typeof(int), typeof(ProfileSlider),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedProfileChanged));

    private static readonly Color AccentPassive   = Color.FromRgb(84, 205, 181);
    private static readonly Color AccentBalanced  = Color.FromRgb(59, 158, 255);
    private static readonly Color AccentAggressive = Color.FromRgb(233, 116, 81);

    public int SelectedProfile
    {
        get => (int)GetValue(SelectedProfileProperty);
        set => SetValue(SelectedProfileProperty, value);
    }

    private static void OnSelectedProfileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProfileSlider ps)
            ps.UpdateVisuals((int)e.NewValue);
    }

    public ProfileSlider()
    {
        InitializeComponent();

        if (AppFlavor.IsBasic)
        {
            CardAggressive.ToolTip = "Aggressive profile is available in PPO Expert.";
            AggressiveSubText.Text = "Expert only";
        }

        // The change callback does not run for the untouched default value, so the first draw
        // happens here once the named elements exist.
        Loaded += (_, _) => UpdateVisuals(SelectedProfile);
    }

    private void CardPassive_Click(object sender, MouseButtonEventArgs e)   => SelectedProfile = 0;
    private void CardBalanced_Click(object sender, MouseButtonEventArgs e)  => SelectedProfile = 1;
    private void CardAggressive_Click(object sender, MouseButtonEventArgs e)
    {
        // In the basic flavor, clicks on the third card are ignored.
        if (AppFlavor.IsBasic)
            return;
        SelectedProfile = 2;
    }

    private void UpdateVisuals(int profile)
    {
        // For example, if a binding pushes 2 in the basic flavor, it becomes 1. SetCurrentValue
        // then re-enters the change callback, which redraws for 1 before this call continues with
        // 1 as well.
        if (AppFlavor.IsBasic && profile > 1)
        {
            profile = 1;
            SetCurrentValue(SelectedProfileProperty, profile);
        }

        // Reset all
        SetCardDefault(CardPassive);
        SetCardDefault(CardBalanced);
        SetCardDefault(CardAggressive);

        SetDotDefault(DotPassive);
        SetDotDefault(DotBalanced);
        SetDotDefault(DotAggressive);

        // This runs after the resets so that the locked look overrides the default one.
        if (AppFlavor.IsBasic)
            SetCardLocked(CardAggressive);

        // Highlight active
        var (card, dot, accent) = profile switch
        {
            0 => (CardPassive,    DotPassive,    AccentPassive),
            1 => (CardBalanced,   DotBalanced,   AccentBalanced),
            _ => (CardAggressive, DotAggressive, AccentAggressive)
        };

        SetCardActive(card, accent);
        SetDotActive(dot, accent);
    }

    private void SetCardDefault(Border card)
    {
        // Uses theme brushes when they are found and falls back to faint translucent white.
        card.Background  = TryFindResource("BrushHoverSubtle")  as Brush ?? new SolidColorBrush(Color.FromArgb(12, 255, 255, 255));
        card.BorderBrush = TryFindResource("BrushOverlaySubtle") as Brush ?? new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
        card.BorderThickness = new Thickness(1);
    }

    private static void SetCardActive(Border card, Color accent)
    {
        // Tints the card with the accent color at alpha 34 for the fill and 204 for the border.
        card.Background  = new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B));
        card.BorderBrush = new SolidColorBrush(Color.FromArgb(204, accent.R, accent.G, accent.B));
        card.BorderThickness = new Thickness(1.5);
    }

    private static void SetCardLocked(Border card)
    {
        card.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
        card.BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
        card.BorderThickness = new Thickness(1);
        card.Opacity = 0.55;
        card.Cursor = Cursors.Arrow;
    }

    private void SetDotDefault(Ellipse dot)
    {
        dot.Width  = 6;
        dot.Height = 6;
        dot.Fill   = TryFindResource("BrushOverlaySubtle") as Brush ?? new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
    }

    private static void SetDotActive(Ellipse dot, Color accent)
    {
        // Active dots grow from 6 to 10 units.
        dot.Width  = 10;
        dot.Height = 10;
        dot.Fill   = new SolidColorBrush(accent);
    }
}

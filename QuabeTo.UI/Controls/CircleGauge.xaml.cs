using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuabeTo.UI.Controls
{
    public partial class CircleGauge : UserControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(CircleGauge),
                new PropertyMetadata("", OnLabelChanged));

        public static readonly DependencyProperty PercentProperty =
            DependencyProperty.Register("Percent", typeof(double), typeof(CircleGauge),
                new PropertyMetadata(0.0, OnPercentChanged));

        /// <summary>
        /// Not read anywhere in this control; the arc colour comes only from the theme resources.
        /// </summary>
        public static readonly DependencyProperty WarningThresholdProperty =
            DependencyProperty.Register("WarningThreshold", typeof(double), typeof(CircleGauge),
                new PropertyMetadata(60.0));

        /// <summary>
        /// Not read anywhere in this control either.
        /// </summary>
        public static readonly DependencyProperty DangerThresholdProperty =
            DependencyProperty.Register("DangerThreshold", typeof(double), typeof(CircleGauge),
                new PropertyMetadata(80.0));

        public static readonly DependencyProperty SubTextProperty =
            DependencyProperty.Register("SubText", typeof(string), typeof(CircleGauge),
                new PropertyMetadata("", OnSubTextChanged));

        private static readonly DependencyProperty DisplayPercentProperty =
            DependencyProperty.Register("DisplayPercent", typeof(double), typeof(CircleGauge),
                new PropertyMetadata(0.0, OnDisplayPercentChanged));

        // Shows the pre-optimization percent as a ghost arc behind the main arc.
        // Set to -1 to hide the ghost (e.g. when Auto Optimize is off).
        public static readonly DependencyProperty PreOptimizationPercentProperty =
            DependencyProperty.Register("PreOptimizationPercent", typeof(double), typeof(CircleGauge),
                new PropertyMetadata(-1.0, OnPreOptimizationPercentChanged));

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public double Percent
        {
            get => (double)GetValue(PercentProperty);
            set => SetValue(PercentProperty, value);
        }

        public double WarningThreshold
        {
            get => (double)GetValue(WarningThresholdProperty);
            set => SetValue(WarningThresholdProperty, value);
        }

        public double DangerThreshold
        {
            get => (double)GetValue(DangerThresholdProperty);
            set => SetValue(DangerThresholdProperty, value);
        }

        public string SubText
        {
            get => (string)GetValue(SubTextProperty);
            set => SetValue(SubTextProperty, value);
        }

        private double DisplayPercent
        {
            get => (double)GetValue(DisplayPercentProperty);
            set => SetValue(DisplayPercentProperty, value);
        }

        // Set to the before-optimization percent to show a ghost arc behind
        // the main arc. Pass -1 to hide the ghost entirely.
        public double PreOptimizationPercent
        {
            get => (double)GetValue(PreOptimizationPercentProperty);
            set => SetValue(PreOptimizationPercentProperty, value);
        }

        private static void OnPreOptimizationPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // -1 is the default and any negative value hides the ghost; the ghost does not animate
            // and redraws at once.
            if (d is CircleGauge gauge)
                gauge.RedrawGhostArc((double)e.NewValue);
        }

        // Arc geometry constants — defined once, shared by RedrawArc and RedrawGhostArc.
        // Canvas is 150×150, centred at (75, 75), radius matches the 57px stroke radius.
        private const double Cx = 75, Cy = 75, R = 57;

        // Fallback brushes used only if the resource lookup fails (e.g. design time).
        private static readonly SolidColorBrush s_fallbackBlue  = new(Color.FromRgb(0x00, 0x7F, 0xFF));
        private static readonly SolidColorBrush s_fallbackGhost  = new(Color.FromRgb(0x00, 0x47, 0xAB));

        static CircleGauge()
        {
            // Frozen so the shared static brushes can be used from any gauge instance and never
            // changed through one.
            s_fallbackBlue.Freeze();
            s_fallbackGhost.Freeze();
        }

        // Dynamic resource helpers
        // Colours are looked up at draw time, so a changed accent colour in the
        // resource dictionary is picked up on the next redraw.
        private Color ResolveColor(string key, Color fallback)
        {
            // The "as Color?" cast yields null when the key is missing or holds another type, so
            // both cases fall back.
            return TryFindResource(key) as Color? ?? fallback;
        }

        private SolidColorBrush ResolveBrush(string key, SolidColorBrush fallback)
        {
            return TryFindResource(key) as SolidColorBrush ?? fallback;
        }

        public CircleGauge()
        {
            InitializeComponent();
        }

        // When the raw value changes, animate DisplayPercent (drives the arc)
        // using an ease-out cubic over 800ms. This smooths out the 1-second
        // stair-steps from the hardware sampler without needing the underlying
        // sampler itself to run faster (which would have driver-I/O cost).
        private static void OnPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not CircleGauge gauge) return;
            // Each new value replaces the running animation, which starts from the current
            // animated DisplayPercent, so a reading that arrives mid-sweep continues from where
            // the arc is rather than jumping back.
            var anim = new DoubleAnimation((double)e.NewValue, TimeSpan.FromMilliseconds(800))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // DisplayPercent is private and only set through this animation, so the arc and the
            // percent text always follow Percent with up to an 800ms lag.
            gauge.BeginAnimation(DisplayPercentProperty, anim);
        }

        // Fires on every animation frame — redraws the arc at the current
        // interpolated value so the fill sweeps smoothly from old to new percent.
        private static void OnDisplayPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CircleGauge gauge)
                gauge.RedrawArc((double)e.NewValue);
        }

        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CircleGauge gauge)
                gauge.LabelText.Text = (string)e.NewValue;
        }

        /// <summary>
        /// The value is stored in the property but nothing in the control reads it.
        /// </summary>
        private static void OnSubTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // SubText is accepted but not displayed
        }

        private void RedrawArc(double pct)
        {
            // Shows the animated value, so the figure counts up or down with the sweep; F0 rounds,
            // so 99.6 shows as 100%.
            PercentText.Text = $"{pct:F0}%";
            PercentText.Foreground = ResolveBrush("BrushGaugeValueCool", s_fallbackBlue);
            // The label is rewritten every frame as well as in OnLabelChanged.
            LabelText.Text = Label;

            // Convert percent to sweep angle in degrees (0–360)
            double sweepAngle = (pct / 100.0) * 360.0;

            // Almost empty — hide the arc entirely rather than drawing a dot
            if (sweepAngle < 0.5)
            {
                // Both paths are cleared together so the glow never shows without the main arc.
                ArcPath.Data   = null;
                ArcGlow.Data   = null;
                return;
            }

            // Arc must span less than 360 to be a valid path; clamp it
            if (sweepAngle >= 360.0) sweepAngle = 359.999;

            // Start at 12 o'clock (top) and sweep clockwise
            const double startAngleRad = -Math.PI / 2;

            double endAngleRad = startAngleRad + (sweepAngle * Math.PI / 180.0);

            var startPoint = new Point(
                Cx + R * Math.Cos(startAngleRad),
                Cy + R * Math.Sin(startAngleRad));

            var endPoint = new Point(
                Cx + R * Math.Cos(endAngleRad),
                Cy + R * Math.Sin(endAngleRad));

            var arcSegment = new ArcSegment
            {
                Point           = endPoint,
                Size            = new Size(R, R),
                IsLargeArc      = sweepAngle > 180,
                SweepDirection  = SweepDirection.Clockwise
            };

            var figure = new PathFigure { StartPoint = startPoint, IsClosed = false };
            figure.Segments.Add(arcSegment);

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            // Freezing lets the same geometry be shared by ArcPath and ArcGlow and skips change
            // tracking on a path rebuilt every animation frame.
            geometry.Freeze();

            // gradient stop 1 — dark blue at arc start
            Color colDark   = ResolveColor("ColorGaugeArcDark",   Color.FromRgb(0x00, 0x47, 0xAB));
            // gradient stop 2 — mid blue at 55%
            Color colMid    = ResolveColor("ColorGaugeArcMid",    Color.FromRgb(0x00, 0x7F, 0xFF));
            // gradient stop 3 — bright cyan at arc end
            Color colBright = ResolveColor("ColorGaugeArcBright", Color.FromRgb(0x00, 0xF2, 0xFF));

            // Chord length between the arc ends, used only to decide whether a gradient can be
            // defined.
            var dx = endPoint.X - startPoint.X;
            var dy = endPoint.Y - startPoint.Y;
            var distSq = dx * dx + dy * dy;

            Brush arcBrush;

            // If start and end nearly coincide the gradient has no direction — use a solid brush.
            if (distSq < 4.0)
            {
                arcBrush = ResolveBrush("BrushAccentBlue", s_fallbackBlue);
            }
            else
            {
                // Absolute mapping lays the gradient along the straight chord from start to end in
                // canvas pixels, not along the curve, so colour follows that chord.
                var brush = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint  = startPoint,
                    EndPoint    = endPoint,
                };

                brush.GradientStops.Add(new GradientStop(colDark,   0.0));
                brush.GradientStops.Add(new GradientStop(colMid,    0.55));
                brush.GradientStops.Add(new GradientStop(colBright, 1.0));
                brush.Freeze();
                arcBrush = brush;
            }

            ArcPath.Stroke = arcBrush;
            ArcPath.Data   = geometry;
            ArcGlow.Stroke = arcBrush;
            // Glow and main arc get the same brush and geometry; only stroke width and opacity set
            // by the markup differ.
            ArcGlow.Data   = geometry;
        }

        // Returns a colour from the Blue→Orange→Red ramp where t is 0%–100%.
        // 0%   → Dodger Blue   #007FFF
        // 40%  → same blue     (flat until the warning threshold)
        // 70%  → Orange        #E97451
        // 100% → Red           #CC3300
        private static Color InterpolateLoadColor(double t)
        {
            t = Math.Clamp(t, 0, 1);

            // Colour stop positions (0–1 normalised)
            var stops = new (double pos, byte r, byte g, byte b)[]
            {
                (0.00, 0x00, 0x7F, 0xFF),  // Dodger Blue
                (0.40, 0x00, 0x7F, 0xFF),  // Dodger Blue (flat — 0–40% warning buffer)
                (0.70, 0xE9, 0x74, 0x51),  // Orange
                (1.00, 0xCC, 0x33, 0x00),  // Red
            };

            // Find which two stops we sit between
            int lo = 0;
            // The loop stops one short of the last stop, so lo is at most 2 and there is always an
            // upper stop; t = 1.0 gives lo = 2 and local = 1, the exact red. Example: t = 0.55
            // lands between 0.40 and 0.70, local = 0.5, red channel = 0x00 + (0xE9 − 0x00) × 0.5 ≈
            // 116.
            for (int i = 0; i < stops.Length - 2; i++)
                if (t >= stops[i + 1].pos) lo = i + 1;

            double posLo   = stops[lo].pos;
            double posHi   = stops[Math.Min(lo + 1, stops.Length - 1)].pos;
            // Guards against a zero-width segment; equal positions yield the lower stop's colour
            // instead of a division by zero.
            double local   = posHi > posLo ? (t - posLo) / (posHi - posLo) : 0;

            var (r0, g0, b0) = (stops[lo].r, stops[lo].g, stops[lo].b);
            var (r1, g1, b1) = (stops[Math.Min(lo + 1, stops.Length - 1)].r,
                                 stops[Math.Min(lo + 1, stops.Length - 1)].g,
                                 stops[Math.Min(lo + 1, stops.Length - 1)].b);

            // The byte casts truncate rather than round, so a channel can sit one step below the
            // exact midpoint.
            return Color.FromRgb(
                (byte)(r0 + (r1 - r0) * local),
                (byte)(g0 + (g1 - g0) * local),
                (byte)(b0 + (b1 - b0) * local));
        }

        // Draws the ghost arc in the ghost colour.
        private void RedrawGhostArc(double pct)
        {
            // Hide ghost when not applicable
            if (pct < 0)
            {
                GhostArc.Data = null;
                return;
            }

            // A new brush is made on each change so the theme colour current at that moment is
            // used.
            var ghostBrush = new SolidColorBrush(
                ResolveColor("ColorGaugeGhost", Color.FromRgb(0x00, 0x47, 0xAB)));
            ghostBrush.Freeze();
            GhostArc.Stroke = ghostBrush;

            // Percent above 100 is capped by the 359.999° clamp below; values are not clamped from
            // the other side, so negatives other than the hide case never reach here.
            double sweepAngle = (pct / 100.0) * 360.0;

            // Almost empty — hide ghost rather than drawing a dot
            if (sweepAngle < 0.5)
            {
                GhostArc.Data = null;
                return;
            }

            if (sweepAngle >= 360.0) sweepAngle = 359.999;

            const double startAngleRad = -Math.PI / 2;
            double endAngleRad = startAngleRad + (sweepAngle * Math.PI / 180.0);

            var startPoint = new Point(
                Cx + R * Math.Cos(startAngleRad),
                Cy + R * Math.Sin(startAngleRad));

            var endPoint = new Point(
                Cx + R * Math.Cos(endAngleRad),
                Cy + R * Math.Sin(endAngleRad));

            var arcSegment = new ArcSegment
            {
                Point          = endPoint,
                Size           = new Size(R, R),
                IsLargeArc     = sweepAngle > 180,
                SweepDirection = SweepDirection.Clockwise
            };

            var figure = new PathFigure { StartPoint = startPoint, IsClosed = false };
            figure.Segments.Add(arcSegment);

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();

            GhostArc.Data = geometry;
        }
    }
}

/*
 * Draws a small activity indicator: a faint arc with a glowing dot that travels along a curve from
 * the bottom-left to the bottom-right corner, restarting every 1.4 s. Build runs on Loaded and on
 * each size change and replaces the whole canvas. It then calls UpdateAnimation, which also runs
 * whenever IsActive changes. UpdateAnimation stops the running storyboard first, so a rebuild or
 * toggle never leaves two sweeps running. The drawing hangs under a Border host, which the layout
 * overrides measure and arrange as the single visual child.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Fenvoria.UI.Components.Arc
{
    /// <summary>
    /// An arc-based activity indicator — a faint arc with a glowing comet
    /// sweeping along its curve every 1.4s.
    /// </summary>
    public sealed class ArcSpinner : Control
    {
        /// <summary>
        /// Defaults to true, so a spinner animates as soon as it is built; setting it to false
        /// stops the storyboard through UpdateAnimation.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(
                nameof(IsActive), typeof(bool), typeof(ArcSpinner),
                new PropertyMetadata(true, (d, e) => ((ArcSpinner)d).UpdateAnimation()));

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        private Path? _backgroundArc;
        private Path? _comet;
        private Storyboard? _storyboard;
        private MatrixTransform? _cometTransform;
        private Border? _host;

        public ArcSpinner()
        {
            Width = 32;
            Height = 14;
            Loaded += (_, _) => Build();
            // Unloading stops the forever-repeating storyboard; a later Loaded runs Build again,
            // which restarts it.
            Unloaded += (_, _) => StopAnimation();
            SizeChanged += (_, _) => Build();
        }

        private void Build()
        {
            // Before the first layout pass the actual size is zero, so nothing is built until
            // Loaded or SizeChanged sees a real size.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            var bg = new Canvas { Width = ActualWidth, Height = ActualHeight };

            var arcGeom = ArcGeometry.Build(ActualWidth, ActualHeight, crestLift: 0.6);
            _backgroundArc = new Path
            {
                Data = arcGeom,
                Stroke = (Brush)FindResource("OnSurfaceLowBrush"),
                StrokeThickness = 1,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.5
            };
            bg.Children.Add(_backgroundArc);

            _comet = new Path
            {
                Data = new EllipseGeometry(new Point(0, 0), 2.5, 2.5),
                Fill = (Brush)FindResource("ArcGradientHorizontalBrush"),
                Effect = (Effect)FindResource("GlowSunset")
            };
            _cometTransform = new MatrixTransform(Matrix.Identity);
            _comet.RenderTransform = _cometTransform;
            bg.Children.Add(_comet);

            Content = bg;
            UpdateAnimation();
        }

        private void UpdateAnimation()
        {
            StopAnimation();
            // Also returns when Build has not run yet, so an IsActive change before loading only
            // stops.
            if (!IsActive || _comet == null || _cometTransform == null) return;
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            // We sweep a parametric moving point s ∈ [0, 1] along a curve spanning
            // the control's Width × Height, deriving (x, y) analytically.
            var w = ActualWidth;
            var h = ActualHeight;
            // Same tension as the crestLift given for the background arc.
            var t = 0.6;

            // Parametric quadratic Bézier through start (0,h), control (w/2, h - h*(1+t)), end (w,h).
            // We convert that into keyframed X/Y animations for a clean visual sweep.
            var keyframesX = new DoubleAnimationUsingKeyFrames();
            keyframesX.Duration = TimeSpan.FromMilliseconds(1400);
            keyframesX.RepeatBehavior = RepeatBehavior.Forever;

            var keyframesY = new DoubleAnimationUsingKeyFrames();
            keyframesY.Duration = TimeSpan.FromMilliseconds(1400);
            keyframesY.RepeatBehavior = RepeatBehavior.Forever;

            // Sample the bezier at 21 points.
            for (var i = 0; i <= 20; i++)
            {
                var s = i / 20.0;
                // Start point in arc-local space
                var sx = 0.0;
                var sy = h;
                // Control point (overshot vertically by tension)
                var cx = w / 2.0;
                // With w = 32 and h = 14, cy = 14 − 22.4 = −8.4, above the top edge; at s = 0.5
                // the point is (16, 2.8), so the curve's peak stays inside the control even though
                // its control point does not.
                var cy = h - h * (1.0 + t);
                // End point
                var ex = w;
                var ey = h;

                var bx = (1 - s) * (1 - s) * sx + 2 * (1 - s) * s * cx + s * s * ex;
                var by = (1 - s) * (1 - s) * sy + 2 * (1 - s) * s * cy + s * s * ey;

                // Key times are fractions of the 1400 ms duration, so sample i lands at i × 70 ms,
                // and linear frames join the 21 samples with straight segments.
                keyframesX.KeyFrames.Add(new LinearDoubleKeyFrame(bx, KeyTime.FromPercent(s)));
                keyframesY.KeyFrames.Add(new LinearDoubleKeyFrame(by, KeyTime.FromPercent(s)));
            }

            // Apply a transform to the comet.
            var transform = new TranslateTransform();
            // The animations target a TranslateTransform by property path, so the comet's
            // transform is replaced here before the storyboard starts.
            _comet.RenderTransform = transform;

            _storyboard = new Storyboard();
            Storyboard.SetTarget(keyframesX, _comet);
            Storyboard.SetTargetProperty(keyframesX, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
            Storyboard.SetTarget(keyframesY, _comet);
            Storyboard.SetTargetProperty(keyframesY, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
            _storyboard.Children.Add(keyframesX);
            _storyboard.Children.Add(keyframesY);
            // Beginning as controllable ties the storyboard to this control, which Stop(this) in
            // StopAnimation needs.
            _storyboard.Begin(this, true);
        }

        private void StopAnimation()
        {
            try
            {
                _storyboard?.Stop(this);
            }
            catch
            {
                // ignored
            }
            _storyboard = null;
        }

        public Path? Comet => _comet;

        // Override the visual content — use Border host to bind layout.
        private object? Content
        {
            set
            {
                // The host is created and attached once, and only while no Template is set; after
                // that each Build just swaps the host's child.
                if (Template == null && _host == null)
                {
                    _host = new Border();
                    AddVisualChild(_host);
                    AddLogicalChild(_host);
                }
                if (_host != null) _host.Child = value as UIElement;
            }
        }

        protected override int VisualChildrenCount => _host != null ? 1 : 0;
        protected override Visual? GetVisualChild(int index) => _host;
        protected override Size MeasureOverride(Size constraint)
        {
            if (_host != null)
            {
                _host.Measure(constraint);
                return _host.DesiredSize;
            }
            return base.MeasureOverride(constraint);
        }
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _host?.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Fenvoria.UI.Components.Arc
{
    /// <summary>
    /// An aesthetic progress bar drawn as an arc.
    /// </summary>
    public sealed class ArcProgressBar : Control
    {
        /// <summary>
        /// Any change to Progress rebuilds the whole canvas, so the fill's dash pattern always
        /// matches the current value.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(
                nameof(Progress), typeof(double), typeof(ArcProgressBar),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender,
                    (d, e) => ((ArcProgressBar)d).Rebuild()));

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        private Path? _track;
        private Path? _fill;
        private Canvas? _canvas;
        private Border? _host;

        public ArcProgressBar()
        {
            Width = 120;
            Height = 18;
            Loaded += (_, _) => Rebuild();
            SizeChanged += (_, _) => Rebuild();
        }

        private void Rebuild()
        {
            // Before layout, or while collapsed, the size is zero and the geometry would be
            // degenerate, so nothing is built until a real size arrives.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            var geom = ArcGeometry.Build(ActualWidth, ActualHeight, crestLift: 0.7);

            // Build (or rebuild) the visual content.
            if (_canvas == null) _canvas = new Canvas();
            // The track and fill are recreated on every rebuild, so clearing first keeps them from
            // stacking up.
            _canvas.Children.Clear();
            _canvas.Width = ActualWidth;
            _canvas.Height = ActualHeight;

            _track = new Path
            {
                Data = geom,
                Stroke = (Brush)FindResource("OnSurfaceLowBrush"),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.45
            };
            _canvas.Children.Add(_track);

            // Progress is clamped to [0, 1]. At 0 no fill path is added at all, so the round caps
            // cannot leave a dot at the start.
            var p = Math.Min(1.0, Math.Max(0.0, Progress));
            if (p > 0)
            {
                // The dash lengths are in units of stroke thickness (2), scaled to the arc's length:
                // x = w·t and the bow is 2t(1-t)·c with c = h·(1 + 0.7), the crestLift above. The
                // dash covers p of the arc; the extra 0.001 keeps the gap above zero at p = 1.
                double w = ActualWidth, c = ActualHeight * 1.7;
                var len = (Math.Sqrt(w * w + 4 * c * c) / 2 + w * w / (4 * c) * Math.Asinh(2 * c / w)) / 2;
                _fill = new Path
                {
                    Data = geom,
                    Stroke = (Brush)FindResource("ArcGradientHorizontalBrush"),
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeDashArray = new DoubleCollection { len * p, len * (1 - p) + 0.001 },
                    StrokeDashCap = PenLineCap.Round
                };
                _canvas.Children.Add(_fill);
            }

            // Reset the inherited ControlTemplate to null; we render children manually in MeasureOverride.
            Template = null;

            // Hang the canvas inside a host Border so it participates in WPF's measure/arrange pipeline.
            if (_host == null) _host = new Border();
            _host.Child = _canvas;

            InvalidateVisual();
        }

        protected override int VisualChildrenCount => _host != null ? 1 : 0;

        protected override Visual? GetVisualChild(int index) => _host;

        // Required for the custom visual tree — without these, layout ignores Width/Height.
        protected override Size MeasureOverride(Size constraint)
        {
            // Layout can run before Loaded, so the host is created and registered as a visual and
            // logical child on whichever pass comes first.
            if (_host == null)
            {
                _host = new Border();
                _host.Child = _canvas;
                AddVisualChild(_host);
                AddLogicalChild(_host);
            }

            _host.Measure(constraint);
            return _host.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            if (_host == null)
            {
                _host = new Border();
                _host.Child = _canvas;
                AddVisualChild(_host);
                AddLogicalChild(_host);
            }
            _host.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}

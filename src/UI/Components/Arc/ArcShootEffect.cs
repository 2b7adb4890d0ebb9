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
    /// A natural "shoot" effect — an arc glyph that flashes at the source and sails toward
    /// the destination, then dissolves on arrival.
    /// </summary>
    public static class ArcShootEffect
    {
        public static void Fire(FrameworkElement anchor, Point from, Point to, Duration? duration = null)
        {
            if (anchor == null) return;
            var window = Window.GetWindow(anchor);
            var content = (window?.Content as FrameworkElement);
            if (content == null) return;

            // Translate `from`/`to` coordinates into the content element's frame.
            var src = anchor.TranslatePoint(from, content);
            var dst = anchor.TranslatePoint(to, content);

            var dx = dst.X - src.X;
            var dy = dst.Y - src.Y;
            // The arc spans the distance between the points and is turned toward the destination
            // below. The minimum keeps it visible when the points are close: with dx = 5 and
            // dy = 0, the arc is 20 wide and 24 tall.
            var arcW = Math.Max(20.0, Math.Sqrt(dx * dx + dy * dy));
            var arcH = 24.0;

            var path = new Path
            {
                Data = ArcGeometry.Build(arcW, arcH, crestLift: 0.9),
                Stroke = (Brush)content.FindResource("ArcGradientHorizontalBrush"),
                StrokeThickness = 2.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Effect = (Effect)content.FindResource("GlowSunsetStrong"),
                IsHitTestVisible = false,
                Opacity = 0
            };

            // Position the arc's bounding box over the source so the curve's start point lands there.
            Canvas.SetLeft(path, src.X);
            // The arc starts at the bottom-left of its box, so the box is lifted by its full
            // height to put the start point on the source.
            Canvas.SetTop(path, src.Y - arcH);
            // Turned about the start point so the end lands on the destination.
            path.RenderTransform = new RotateTransform(Math.Atan2(dy, dx) * 180 / Math.PI, 0, arcH);

            // Overlay layer — find or create one anchored to the content's coordinate system.
            var overlay = EnsureOverlay(content);
            overlay.Children.Add(path);

            // Animation: fade in at source → sail along the Path → fade out at destination.
            // The timings below are for the default 320 ms; a given duration scales them all.
            var k = duration is { HasTimeSpan: true } d ? d.TimeSpan.TotalMilliseconds / 320.0 : 1.0;
            var fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(60 * k)));
            // The three opacity animations share one property and run back to back: fade in over
            // 0–60 ms, hold over 60–180 ms, fade out over 180–320 ms.
            var holdOpacity = new DoubleAnimation(1, 1, new Duration(TimeSpan.FromMilliseconds(120 * k))) { BeginTime = TimeSpan.FromMilliseconds(60 * k) };
            var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(140 * k))) { BeginTime = TimeSpan.FromMilliseconds(180 * k) };

            // Stroke-dash-offset slides a glow along the curve.
            path.StrokeDashArray = new DoubleCollection { 50, 50 };
            // The dash slides over the same 180 ms as the fade-in and hold, so the glow arrives
            // before the fade-out starts.
            var offsetAnim = new DoubleAnimation
            {
                From = -50,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(180 * k))
            };

            var sb = new Storyboard();
            Storyboard.SetTarget(fadeIn, path);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTarget(holdOpacity, path);
            Storyboard.SetTargetProperty(holdOpacity, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTarget(fadeOut, path);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTarget(offsetAnim, path);
            Storyboard.SetTargetProperty(offsetAnim, new PropertyPath(Shape.StrokeDashOffsetProperty));

            sb.Children.Add(fadeIn);
            sb.Children.Add(holdOpacity);
            sb.Children.Add(fadeOut);
            sb.Children.Add(offsetAnim);

            sb.Completed += (_, _) =>
            {
                // The path is removed once the storyboard finishes, so repeated shots do not pile
                // up in the overlay.
                try { overlay.Children.Remove(path); } catch { }
            };
            sb.Begin();
        }

        private static Canvas EnsureOverlay(FrameworkElement root)
        {
            // When the content root is a Grid, hook on an overlay Canvas that overlaps the entire Grid.
            if (root is Grid g)
            {
                foreach (var child in g.Children)
                {
                    // The overlay is found again by its Tag, so every shot in a window reuses one
                    // Canvas instead of adding a new one each time.
                    if (child is Canvas c && (c.Tag as string) == "__FenvoriaArcShootOverlay") return c;
                }
                var overlay = new Canvas { IsHitTestVisible = false, Tag = "__FenvoriaArcShootOverlay" };
                g.Children.Add(overlay);
                // A span of 999 is clamped to the grid's real row and column count, so the overlay
                // covers every cell however many there are.
                Grid.SetRowSpan(overlay, 999);
                Grid.SetColumnSpan(overlay, 999);
                return overlay;
            }

            // Fallback — parent visual tree.
            if (VisualTreeHelper.GetParent(root) is Panel parent)
            {
                foreach (var child in parent.Children)
                {
                    if (child is Canvas c && (c.Tag as string) == "__FenvoriaArcShootOverlay") return c;
                }
                var overlay = new Canvas { IsHitTestVisible = false, Tag = "__FenvoriaArcShootOverlay" };
                parent.Children.Add(overlay);
                return overlay;
            }

            // If no panel can host it, this Canvas is never attached to the tree, so the effect
            // runs but cannot be seen.
            return new Canvas { Tag = "__FenvoriaArcShootOverlay" };
        }
    }
}

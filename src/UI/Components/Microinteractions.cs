/*
 * Short WPF animations for visual feedback: a horizontal shake for errors, a ring that grows at a
 * click point, a brief glow on a content strip, and a small arc shown while the pointer is over a
 * control. The ring and the hover arc are drawn on one shared Canvas overlay that ignores hit
 * testing. EnsureOverlay finds that overlay by its tag string or creates it, so repeated calls
 * reuse it. Click and control positions are converted into the window content's coordinates before
 * they are placed on the overlay, and brushes and effects are looked up by resource key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Fenvoria.UI.Components.Arc;

namespace Fenvoria.UI.Components
{
    /// <summary>
    /// Reusable WPF microinteractions.
    /// </summary>
    public static class Microinteractions
    {
        /// <summary>Horizontal error shake on a TranslateTransform (rest→L8→R6→L4→R3→L2→rest, 360ms).</summary>
        public static void ErrorShake(FrameworkElement? target)
        {
            // A null target does nothing. Any RenderTransform that is not a TranslateTransform,
            // such as a scale or a group, is replaced by a fresh translation.
            if (target is null) return;
            var tx = target.RenderTransform as TranslateTransform;
            if (tx is null)
            {
                tx = new TranslateTransform(0, 0);
                target.RenderTransform = tx;
            }

            // The running X animation is removed first so the new shake starts from the
            // transform's base X rather than from a snapshot taken mid-shake.
            tx.BeginAnimation(TranslateTransform.XProperty, null);
            // Keyframes come every 60ms and swing to alternate sides with shrinking amplitude (8,
            // 6, 4, 3, 2 px). The last one returns to 0 so the element ends at rest.
            var kf = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360) };
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(-8, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(-4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240))));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360))));
            tx.BeginAnimation(TranslateTransform.XProperty, kf);
        }

        /// <summary>Copy ripple at click point: a small ring that expands 8→40 px and fades out over 360ms.</summary>
        public static void CopyRipple(FrameworkElement? anchor, Point clickPoint)
        {
            if (anchor is null) return;
            var win = Window.GetWindow(anchor);
            // Nothing is drawn unless the anchor sits in a window whose Content is a
            // FrameworkElement.
            if (win?.Content is not FrameworkElement host) return;

            // This is null when the host is not a Grid and its visual parent is not a Panel.
            var canvas = EnsureOverlay(host);
            if (canvas is null) return;

            // Translate click point from anchor coordinates into host coordinates.
            var pt = anchor.TranslatePoint(clickPoint, host);

            // FindResource throws if the SunsetBrush or BridgeGlow key cannot be resolved from the
            // host.
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Stroke = (Brush)host.FindResource("SunsetBrush"),
                StrokeThickness = 1.6,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
                Opacity = 0.85,
                Effect = (Effect)host.FindResource("BridgeGlow")
            };
            // The offset is half of the 8px size, which centres the ring on the click point.
            Canvas.SetLeft(dot, pt.X - 4);
            Canvas.SetTop(dot, pt.Y - 4);
            canvas.Children.Add(dot);

            var duration = TimeSpan.FromMilliseconds(360);
            // One animation drives both Width and Height from 8 to 40. Left and Top move from pt-4
            // to pt-20, half of 40, so the ring stays centred while it grows. For example, a click
            // at (100,50) starts the ring at (96,46) and ends it at (80,30).
            var width = new DoubleAnimation(8, 40, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var left = new DoubleAnimation(pt.X - 4, pt.X - 20, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var top = new DoubleAnimation(pt.Y - 4, pt.Y - 20, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // An ease-in fade keeps the ring visible early and then drops it quickly. All five
            // animations share the 360ms duration, so removing the ring on completion coincides
            // with the end of its growth and rings do not build up on the overlay.
            var fade = new DoubleAnimation(0.85, 0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            fade.Completed += (_, _) => { try { canvas.Children.Remove(dot); } catch { } };
            dot.BeginAnimation(FrameworkElement.WidthProperty, width);
            dot.BeginAnimation(FrameworkElement.HeightProperty, width);
            dot.BeginAnimation(Canvas.LeftProperty, left);
            dot.BeginAnimation(Canvas.TopProperty, top);
            dot.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>Each glow copy on a strip maps to the effect it replaced.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Effect, Effect?> ArcLightPrev = new();

        /// <summary>Re-ignite the active content strip's drop shadow on page change.</summary>
        public static void PageSwitchArcLight(FrameworkElement strip)
        {
            if (strip is null) return;
            // The glow is skipped when the resource is missing or is not a DropShadowEffect.
            if (strip.TryFindResource("BridgeGlowStrong") is not DropShadowEffect src) return;

            // The clone is what gets animated, so the shared resource, which may be frozen, is
            // never changed.
            var copy = src.Clone();
            var prev = strip.Effect;
            // A call while an earlier glow still runs keeps the effect that glow replaced.
            if (prev is not null && ArcLightPrev.TryGetValue(prev, out var original)) prev = original;
            // Suppose call A runs and then call B runs before A finishes. B sees A's clone as
            // prev, looks it up, and records the effect A replaced, so B restores that effect
            // rather than A's glow. The table holds its keys weakly, so entries go away with their
            // clones.
            ArcLightPrev.Add(copy, prev);
            strip.Effect = copy;

            // Full strength is held for 80ms, then opacity eases to 0.55 over 420ms. When that
            // completes, the strip's earlier effect is put back, so the glow lasts about 500ms in
            // total.
            var fadeOut = new DoubleAnimation
            {
                From = copy.Opacity,
                To = 0.55,
                Duration = TimeSpan.FromMilliseconds(420),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                BeginTime = TimeSpan.FromMilliseconds(80)
            };
            fadeOut.Completed += (_, _) => strip.Effect = prev;
            copy.BeginAnimation(DropShadowEffect.OpacityProperty, fadeOut);
        }

        /// <summary>Attach a thin arc (up to 72px wide) above a control's bottom edge on MouseEnter; remove on MouseLeave.</summary>
        public static void AttachHoverMiniArc(FrameworkElement? target)
        {
            if (target is null) return;
            // The Tag string marks controls already wired so a second call adds no duplicate
            // handlers. It overwrites any Tag value the control had.
            if (target.Tag is string s && s == "__hoverMiniArc") return;
            target.Tag = "__hoverMiniArc";
            target.MouseEnter += (_, _) => HoverMiniArcChanged(target, true);
            target.MouseLeave += (_, _) => HoverMiniArcChanged(target, false);
        }

        /// <summary>
        /// Finds or creates the tagged overlay canvas. A Grid root gets the canvas as its last
        /// child, so it draws over earlier children. Otherwise the canvas goes into the root's
        /// visual parent Panel, with no spans set. Null is returned when neither applies.
        /// </summary>
        private static Canvas? EnsureOverlay(FrameworkElement root)
        {
            if (root is Grid grid)
            {
                foreach (var child in grid.Children)
                    if (child is Canvas c && c.Tag as string == "__FenvoriaArcShootOverlay") return c;
                var cc = new Canvas { Tag = "__FenvoriaArcShootOverlay" };
                cc.IsHitTestVisible = false;
                grid.Children.Add(cc);
                // Grid clamps spans to its real row and column counts, so 999 covers every cell.
                Grid.SetRowSpan(cc, 999);
                Grid.SetColumnSpan(cc, 999);
                return cc;
            }
            if (VisualTreeHelper.GetParent(root) is Panel p)
            {
                foreach (var child in p.Children)
                    if (child is Canvas c && c.Tag as string == "__FenvoriaArcShootOverlay") return c;
                var cc = new Canvas { Tag = "__FenvoriaArcShootOverlay" };
                cc.IsHitTestVisible = false;
                p.Children.Add(cc);
                return cc;
            }
            return null;
        }

        internal static void HoverMiniArcChanged(FrameworkElement t, bool fadeIn)
        {
            // Controls narrower than 32px or shorter than 12px get no arc.
            if (t.ActualWidth < 32 || t.ActualHeight < 12) return;
            var win = Window.GetWindow(t);
            if (win?.Content is not FrameworkElement host) return;
            var overlay = EnsureOverlay(host);
            if (overlay is null) return;

            // The control's hash code in the tag lets each control find its own arc on the shared
            // overlay.
            var arcTag = $"__hoverMiniArc::{t.GetHashCode()}";
            if (!fadeIn)
            {
                // On leave, each arc with this tag fades from its current opacity over 180ms and
                // is removed from the overlay when the fade completes.
                for (int i = overlay.Children.Count - 1; i >= 0; i--)
                {
                    if (overlay.Children[i] is FrameworkElement fe && fe.Tag as string == arcTag)
                    {
                        var fade = new DoubleAnimation(fe.Opacity, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                        var captured = fe;
                        fade.Completed += (_, _) => { try { overlay.Children.Remove(captured); } catch { } };
                        fe.BeginAnimation(UIElement.OpacityProperty, fade);
                    }
                }
                return;
            }
            // On enter, leftover arcs for this control, including one still fading out, are
            // removed at once so only one arc remains. The loop runs backwards so RemoveAt keeps
            // the remaining indices valid.
            for (int i = overlay.Children.Count - 1; i >= 0; i--)
                if (overlay.Children[i] is FrameworkElement fe && fe.Tag as string == arcTag)
                    overlay.Children.RemoveAt(i);

            // The width is 55% of the control, capped at 72, so a 100px control gets 55 and a
            // 200px control gets 72. The origin centres the arc and sets its top 10px (8 + 2)
            // above the bottom edge: for a 100×40 control that is (22.5, 30).
            var width = Math.Min(72, t.ActualWidth * 0.55);
            var localOrigin = new Point((t.ActualWidth - width) / 2, t.ActualHeight - 8 - 2);
            var hostPoint = t.TranslatePoint(localOrigin, host);

            var path = new Path
            {
                Tag = arcTag,
                Data = ArcGeometry.Build(width, 8, crestLift: 0.7),
                Stroke = (Brush)host.FindResource("ArcGradientHorizontalBrush"),
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
                Opacity = 0
            };
            // The position is computed once on enter and does not follow the control if it later
            // moves.
            Canvas.SetLeft(path, hostPoint.X);
            Canvas.SetTop(path, hostPoint.Y);
            overlay.Children.Add(path);

            // The arc starts at opacity 0 and becomes fully visible over 180ms.
            var fadeInAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            path.BeginAnimation(UIElement.OpacityProperty, fadeInAnim);
        }
    }
}

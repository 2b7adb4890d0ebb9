/*
 * Exposes an attached double that animations can drive, because ScrollViewer's own VerticalOffset
 * is read-only; each value change is forwarded to ScrollToVerticalOffset.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fenvoria.UI.Output;

public static class ScrollViewerHelper
{
    /// <summary>
    /// The callback fires only when the value changes, so setting the current value again, such as
    /// 0.0 on a fresh viewer, does not scroll.
    /// </summary>
    public static readonly DependencyProperty AnimatedOffsetProperty =
        DependencyProperty.RegisterAttached(
            "AnimatedOffset",
            typeof(double),
            typeof(ScrollViewerHelper),
            new PropertyMetadata(0.0, OnAnimatedOffsetChanged));

    private static void OnAnimatedOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On any other element the value is stored but has no effect.
        if (d is ScrollViewer scrollViewer)
        {
            scrollViewer.ScrollToVerticalOffset((double)e.NewValue);
        }
    }

    public static void SetAnimatedOffset(DependencyObject d, double v) => d.SetValue(AnimatedOffsetProperty, v);
    public static double GetAnimatedOffset(DependencyObject d) => (double)d.GetValue(AnimatedOffsetProperty);
}

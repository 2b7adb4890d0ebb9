/*
 * Dims the window except for a padded cut-out around one target element and places a text bubble
 * beside it for a single tour step. ShowStep stores the step, fills in the text and buttons, then
 * lays out and fades in the bubble. Loaded and SizeChanged rerun the same layout. Layout falls
 * back to a full dim with a centered bubble when the step is Center-placed or its target cannot be
 * measured. The control only raises Next, Previous and Skip events and never changes steps itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fenvoria.I18n;

namespace Fenvoria.UI.Components.Tour;

public partial class TourSpotlight : UserControl
{
    /// <summary>
    /// The cut-out and the highlight ring sit this many pixels outside the target's edges.
    /// </summary>
    private const double TargetPadding = 6.0;
    /// <summary>
    /// This is the gap between the cut-out and the bubble, and also the minimum margin from the
    /// overlay edges when clamping.
    /// </summary>
    private const double BubbleGap = 16.0;

    private TourStep? _currentStep;
    private int _currentIndex;
    private int _totalSteps;

    public event Action? NextRequested;
    public event Action? PreviousRequested;
    public event Action? SkipRequested;

    public TourSpotlight()
    {
        InitializeComponent();
        // Layout needs a size and a host window, so a ShowStep made before loading is a no-op
        // until this handler reruns it.
        Loaded += (_, _) => RecomputeLayout();
        SizeChanged += (_, _) => RecomputeLayout();
    }

    public void ShowStep(TourStep step, int oneBasedIndex, int total)
    {
        _currentStep = step;
        _currentIndex = oneBasedIndex;
        _totalSteps = total;

        TitleText.Text = step.Title;
        BodyText.Text = step.Body;
        StepCounter.Text = $"{oneBasedIndex} / {total}";
        // Previous is disabled only at index 1, and on the last step (for example 5 of 5) Next
        // takes the Tour_Done string instead.
        PrevButton.IsEnabled = oneBasedIndex > 1;
        var loc = LocalizationManager.Instance;
        NextButton.Content = loc.LookupString(oneBasedIndex >= total ? "Tour_Done" : "Tour_Next");

        RecomputeLayout();
        FadeInTransition();
    }

    private void RecomputeLayout()
    {
        if (_currentStep is null || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        var window = Window.GetWindow(this);
        if (window is null)
            return;

        var step = _currentStep;
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);

        Rect? targetRect = null;
        // Center placement skips the target lookup, so it always gets the full dim and the
        // centered bubble.
        if (step.Placement != TourPlacement.Center && TryGetTargetRect(step.Target, out var rect))
            targetRect = rect;

        if (targetRect is null)
        {
            // Fallback: solid dim covering the whole window, bubble centered.
            Mask.Data = new RectangleGeometry(bounds);
            HighlightRing.Visibility = Visibility.Collapsed;
            CenterBubble();
            return;
        }

        // Example: a 100×40 target at (50, 20) becomes a 112×52 rectangle at (44, 14).
        var padded = Rect.Inflate(targetRect.Value, TargetPadding, TargetPadding);
        var outer = new RectangleGeometry(bounds);
        var inner = new RectangleGeometry(padded, 10, 10);
        // Excluding the rounded inner rectangle from the full-size one leaves a dim frame with a
        // hole over the target.
        Mask.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);

        HighlightRing.Visibility = Visibility.Visible;
        HighlightRing.Width = padded.Width;
        HighlightRing.Height = padded.Height;
        HighlightRing.Margin = new Thickness(padded.X, padded.Y, 0, 0);

        PlaceBubble(padded, step.Placement);
    }

    private bool TryGetTargetRect(FrameworkElement? target, out Rect rect)
    {
        rect = default;
        // Unloaded, collapsed or zero-sized targets report failure, which sends the step to the
        // centered fallback.
        if (target is null || !target.IsLoaded || target.ActualWidth <= 0 || target.ActualHeight <= 0)
            return false;

        try
        {
            // TranslatePoint throws when the two elements share no visual ancestor, and the catch
            // turns that case into the fallback.
            var origin = target.TranslatePoint(new Point(0, 0), this);
            rect = new Rect(origin.X, origin.Y, target.ActualWidth, target.ActualHeight);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void PlaceBubble(Rect targetRect, TourPlacement placement)
    {
        // A layout pass is forced so the size reflects the newly set text. If the size is still
        // zero, an unconstrained measure supplies it instead.
        Bubble.UpdateLayout();
        var bubbleSize = new Size(Bubble.ActualWidth, Bubble.ActualHeight);
        if (bubbleSize.Width <= 0 || bubbleSize.Height <= 0)
        {
            Bubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            bubbleSize = Bubble.DesiredSize;
        }

        double x, y;
        switch (placement)
        {
            case TourPlacement.Above:
                // Example: a 200-wide bubble over the 112-wide target at x 44 starts at 44 + (112
                // − 200) / 2 = 0.
                x = targetRect.X + (targetRect.Width - bubbleSize.Width) / 2;
                y = targetRect.Y - bubbleSize.Height - BubbleGap;
                break;
            case TourPlacement.Left:
                x = targetRect.X - bubbleSize.Width - BubbleGap;
                y = targetRect.Y + (targetRect.Height - bubbleSize.Height) / 2;
                break;
            case TourPlacement.Right:
                x = targetRect.Right + BubbleGap;
                y = targetRect.Y + (targetRect.Height - bubbleSize.Height) / 2;
                break;
            default: // Below
                x = targetRect.X + (targetRect.Width - bubbleSize.Width) / 2;
                y = targetRect.Bottom + BubbleGap;
                break;
        }

        // Clamp inside the overlay bounds so the bubble never drifts off-screen.
        x = Math.Max(BubbleGap, Math.Min(x, ActualWidth - bubbleSize.Width - BubbleGap));
        // Continuing the example, x 0 is raised to 16. If the overlay is narrower than the bubble
        // plus two gaps, Max wins, and the bubble stays at 16 even though it overflows the far
        // edge.
        y = Math.Max(BubbleGap, Math.Min(y, ActualHeight - bubbleSize.Height - BubbleGap));

        Bubble.HorizontalAlignment = HorizontalAlignment.Left;
        Bubble.VerticalAlignment = VerticalAlignment.Top;
        Bubble.Margin = new Thickness(x, y, 0, 0);
    }

    private void CenterBubble()
    {
        Bubble.UpdateLayout();
        var size = Bubble.DesiredSize;
        if (size.Width <= 0)
        {
            Bubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            size = Bubble.DesiredSize;
        }

        // Centering is not clamped, so a bubble larger than the overlay gets negative margins.
        var x = (ActualWidth - size.Width) / 2;
        var y = (ActualHeight - size.Height) / 2;
        Bubble.HorizontalAlignment = HorizontalAlignment.Left;
        Bubble.VerticalAlignment = VerticalAlignment.Top;
        Bubble.Margin = new Thickness(x, y, 0, 0);
    }

    private void FadeInTransition()
    {
        var anim = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        // From = 0 restarts the fade on every ShowStep, even while the bubble is already visible.
        Bubble.BeginAnimation(OpacityProperty, anim);
    }

    // -----------------------------------------------------------------
    // Input
    // -----------------------------------------------------------------

    private void Mask_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dim area does NOT advance — the tour ends only via Next/Skip.
    }

    private void Next_Click(object sender, RoutedEventArgs e) => NextRequested?.Invoke();
    private void Prev_Click(object sender, RoutedEventArgs e) => PreviousRequested?.Invoke();
    private void Skip_Click(object sender, RoutedEventArgs e) => SkipRequested?.Invoke();
}

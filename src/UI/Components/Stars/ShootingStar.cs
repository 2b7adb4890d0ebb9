/*
 * Animates a single faint streak across its parent Canvas on an endless loop. The constructor
 * hides it and turns off hit testing. OnLoaded reads all eight dependency properties, builds the
 * gradient fill, rotation and start position, then starts one repeating storyboard. That
 * storyboard has three key-frame tracks for opacity, Canvas.Left and Canvas.Top, and all three
 * share the same cycle fractions. Both motion and fading fall within the first 8 percent of each
 * cycle, and the remainder is an invisible pause.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fenvoria.UI.Components.Stars;

/// <summary>
/// Thin animated rectangle that flies from (<see cref="StartLeft"/>,
/// <see cref="StartTop"/>) by (<see cref="EndOffsetX"/>, <see cref="EndOffsetY"/>)
/// every <see cref="CycleSeconds"/> seconds with a short fade-in/hold/fade-out.
/// Width is set to <see cref="StreakLength"/> and the streak is rotated by <see cref="Angle"/>.
/// </summary>
public class ShootingStar : Border
{
    public static readonly DependencyProperty StartLeftProperty =
        DependencyProperty.Register(nameof(StartLeft), typeof(double), typeof(ShootingStar), new PropertyMetadata(0.0));

    public static readonly DependencyProperty StartTopProperty =
        DependencyProperty.Register(nameof(StartTop), typeof(double), typeof(ShootingStar), new PropertyMetadata(0.0));

    /// <summary>
    /// Offsets are relative to the start point. The defaults 360 and -150 move the streak right and
    /// up, because Canvas Y grows downward.
    /// </summary>
    public static readonly DependencyProperty EndOffsetXProperty =
        DependencyProperty.Register(nameof(EndOffsetX), typeof(double), typeof(ShootingStar), new PropertyMetadata(360.0));

    public static readonly DependencyProperty EndOffsetYProperty =
        DependencyProperty.Register(nameof(EndOffsetY), typeof(double), typeof(ShootingStar), new PropertyMetadata(-150.0));

    /// <summary>
    /// The angle is in degrees and is applied about the top-left corner, since
    /// RenderTransformOrigin keeps its default. The default -22 tilts the streak up to the right,
    /// close to the default travel slope atan(150/360), about 22.6 degrees.
    /// </summary>
    public static readonly DependencyProperty AngleProperty =
        DependencyProperty.Register(nameof(Angle), typeof(double), typeof(ShootingStar), new PropertyMetadata(-22.0));

    public static readonly DependencyProperty StreakLengthProperty =
        DependencyProperty.Register(nameof(StreakLength), typeof(double), typeof(ShootingStar), new PropertyMetadata(140.0));

    /// <summary>
    /// Seconds per full loop. Only the first 8 percent is visible, so the default 13 leaves about
    /// 12 seconds of pause.
    /// </summary>
    public static readonly DependencyProperty CycleSecondsProperty =
        DependencyProperty.Register(nameof(CycleSeconds), typeof(double), typeof(ShootingStar), new PropertyMetadata(13.0));

    /// <summary>
    /// Used as the storyboard's BeginTime, so it postpones only the first cycle, and later repeats
    /// follow back to back.
    /// </summary>
    public static readonly DependencyProperty DelaySecondsProperty =
        DependencyProperty.Register(nameof(DelaySeconds), typeof(double), typeof(ShootingStar), new PropertyMetadata(0.0));

    public double StartLeft
    {
        get => (double)GetValue(StartLeftProperty);
        set => SetValue(StartLeftProperty, value);
    }

    public double StartTop
    {
        get => (double)GetValue(StartTopProperty);
        set => SetValue(StartTopProperty, value);
    }

    public double EndOffsetX
    {
        get => (double)GetValue(EndOffsetXProperty);
        set => SetValue(EndOffsetXProperty, value);
    }

    public double EndOffsetY
    {
        get => (double)GetValue(EndOffsetYProperty);
        set => SetValue(EndOffsetYProperty, value);
    }

    public double Angle
    {
        get => (double)GetValue(AngleProperty);
        set => SetValue(AngleProperty, value);
    }

    public double StreakLength
    {
        get => (double)GetValue(StreakLengthProperty);
        set => SetValue(StreakLengthProperty, value);
    }

    public double CycleSeconds
    {
        get => (double)GetValue(CycleSecondsProperty);
        set => SetValue(CycleSecondsProperty, value);
    }

    public double DelaySeconds
    {
        get => (double)GetValue(DelaySecondsProperty);
        set => SetValue(DelaySecondsProperty, value);
    }

    private Storyboard? _storyboard;

    public ShootingStar()
    {
        Height = 1.6;
        // Starts hidden, so nothing shows before the storyboard runs or during DelaySeconds.
        Opacity = 0;
        IsHitTestVisible = false;
        Loaded += OnLoaded;
        // The storyboard repeats forever, so it is stopped on unload; a later Loaded starts a new one.
        Unloaded += (_, _) => { _storyboard?.Stop(this); _storyboard = null; };
    }

    /// <summary>
    /// Every property is read once here, so changes made after Loaded have no effect. A later
    /// Loaded, such as re-parenting, builds and starts a new storyboard.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Converts a fraction of the cycle into a time; with the default 13 seconds, T(0.060) is
        // 0.78 seconds.
        TimeSpan T(double frac) => TimeSpan.FromSeconds(CycleSeconds * frac);

        Width = StreakLength;
        // Transparent at both ends and opaque white in the middle, so the streak tapers along its
        // length.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                new GradientStop(Color.FromArgb(255, 255, 255, 255), 0.5),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0),
            },
        };
        Background = brush;
        RenderTransform = new RotateTransform(Angle);
        Canvas.SetLeft(this, StartLeft);
        Canvas.SetTop(this, StartTop);

        var cycle = TimeSpan.FromSeconds(CycleSeconds);
        var endLeft = StartLeft + EndOffsetX;
        var endTop = StartTop + EndOffsetY;
        // This is an overshoot point past the flight end. With the defaults it lies 420 right and
        // 180 up from the start, against 360 and 150 at the flight end, so the streak keeps
        // drifting while it fades.
        var holdLeft = StartLeft + EndOffsetX * (7.0 / 6.0);
        var holdTop = StartTop + EndOffsetY * 1.2;

        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(DelaySeconds) };

        var opacityAnim = new DoubleAnimationUsingKeyFrames { Duration = cycle };
        // Opacity snaps back to 0 on every repeat, fades in over the first 1 percent (0.13 s at
        // defaults), dims to 0.8 by 6 percent and is gone by 8 percent.
        opacityAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        opacityAnim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(T(0.010))));
        opacityAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(T(0.060))));
        opacityAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(T(0.080))));
        // Holds 0 for the rest of the cycle so this track spans the full duration.
        opacityAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(cycle)));
        Storyboard.SetTarget(opacityAnim, this);
        Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(OpacityProperty));
        sb.Children.Add(opacityAnim);

        var leftAnim = new DoubleAnimationUsingKeyFrames { Duration = cycle };
        // These two discrete frames pin the streak at its start while it fades in, so it only
        // moves between 1 and 6 percent of the cycle.
        leftAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(StartLeft, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        leftAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(StartLeft, KeyTime.FromTimeSpan(T(0.010))));
        leftAnim.KeyFrames.Add(new LinearDoubleKeyFrame(endLeft, KeyTime.FromTimeSpan(T(0.060))));
        // Between 6 and 8 percent it keeps moving to the overshoot point, in the same span where
        // opacity falls to 0.
        leftAnim.KeyFrames.Add(new LinearDoubleKeyFrame(holdLeft, KeyTime.FromTimeSpan(T(0.080))));
        // The invisible streak stays parked at the overshoot point until the cycle ends, and the
        // next repeat snaps it back to the start.
        leftAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(holdLeft, KeyTime.FromTimeSpan(cycle)));
        Storyboard.SetTarget(leftAnim, this);
        Storyboard.SetTargetProperty(leftAnim, new PropertyPath("(Canvas.Left)"));
        sb.Children.Add(leftAnim);

        var topAnim = new DoubleAnimationUsingKeyFrames { Duration = cycle };
        topAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(StartTop, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        topAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(StartTop, KeyTime.FromTimeSpan(T(0.010))));
        topAnim.KeyFrames.Add(new LinearDoubleKeyFrame(endTop, KeyTime.FromTimeSpan(T(0.060))));
        topAnim.KeyFrames.Add(new LinearDoubleKeyFrame(holdTop, KeyTime.FromTimeSpan(T(0.080))));
        topAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(holdTop, KeyTime.FromTimeSpan(cycle)));
        Storyboard.SetTarget(topAnim, this);
        Storyboard.SetTargetProperty(topAnim, new PropertyPath("(Canvas.Top)"));
        sb.Children.Add(topAnim);

        // Canvas.Left/Top animations only have an effect when the parent is a Canvas. It is begun
        // as controllable, so that Stop(this) on unload can halt it.
        _storyboard = sb;
        sb.Begin(this, true);
    }
}

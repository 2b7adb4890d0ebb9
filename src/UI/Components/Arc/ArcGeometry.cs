using System.Windows;
using System.Windows.Media;

namespace Fenvoria.UI.Components.Arc;

/// <summary>
/// Open quadratic arc from the bottom-left to the bottom-right corner, bowing
/// upward through a control point at the horizontal center whose height is
/// scaled by the crest lift.
/// </summary>
public static class ArcGeometry
{
    public const double DefaultCrestLift = 1.0;

    /// <summary>
    /// The control point rises height*(1+crestLift) above the baseline, and the curve peaks at half
    /// that. With height 40 and crestLift 1, the control point is at y=-40 and the apex is at y=0,
    /// the top edge. A larger lift draws above the bounds, and a lift of -1 gives a flat line.
    /// </summary>
    public static Geometry Build(double width, double height, double crestLift = DefaultCrestLift)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(0, height), isFilled: false, isClosed: false);
            ctx.QuadraticBezierTo(
                new Point(width / 2.0, height - height * (1.0 + crestLift)),
                new Point(width, height),
                isStroked: true, isSmoothJoin: true);
        }
        // Frozen, so the geometry can be shared and used across threads. Callers must not modify
        // it.
        g.Freeze();
        return g;
    }
}

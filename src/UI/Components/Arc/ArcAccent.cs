/*
 * Draws a thin vertical strip. The constructor fixes a 2-pixel width, stretches it vertically and
 * binds Background to a brush resource, and OnRender fills the whole laid-out area with that
 * brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fenvoria.UI.Components.Arc;

/// <summary>
/// Narrow vertical accent strip filled with the "ArcGradientVerticalBrush" resource.
/// </summary>
public sealed class ArcAccent : Control
{
    static ArcAccent()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ArcAccent), new FrameworkPropertyMetadata(typeof(ArcAccent)));
    }

    public ArcAccent()
    {
        Width = 2;
        // A resource reference keeps tracking the key, so the strip repaints if that resource is
        // later replaced.
        SetResourceReference(BackgroundProperty, "ArcGradientVerticalBrush");
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}

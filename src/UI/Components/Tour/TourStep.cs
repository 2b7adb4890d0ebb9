using System;
using System.Windows;

namespace Fenvoria.UI.Components.Tour
{
    /// <summary>
    /// One step in a <see cref="TourSpotlight"/>. Pairs a visual element with narrative text
    /// and a callout placement.
    /// </summary>
    /// <param name="Target">
    /// The FrameworkElement to spotlight. Must be laid out &amp; have non-zero ActualWidth/Height
    /// when the step is activated.
    /// </param>
    /// <param name="Title">Bold header line, e.g. "Your clipboard queue".</param>
    /// <param name="Body">One or two sentences explaining why this area matters.</param>
    /// <param name="Placement">Where the callout sits relative to the target.</param>
    /// <param name="PrimaryActionLabel">Optional verb for the "Continue" button, e.g. "Open Queue →".</param>
    /// <param name="OnPrimaryAction">
    /// Optional side-effect invoked when the user clicks the primary button. Used to "do the thing"
    /// (e.g. open the clipboard queue popup) before the tour advances to the next step.
    /// </param>
    public sealed record TourStep(
        FrameworkElement Target,
        string Title,
        string Body,
        TourPlacement Placement = TourPlacement.Below,
        string? PrimaryActionLabel = null,
        Action? OnPrimaryAction = null);
}

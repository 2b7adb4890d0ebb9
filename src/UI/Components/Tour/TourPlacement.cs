namespace Fenvoria.UI.Components.Tour
{
    /// <summary>Where a tour callout sits relative to its target; Center ignores the target.</summary>
    public enum TourPlacement
    {
        Below,
        Above,
        Left,
        Right,
        Center,
    }
}

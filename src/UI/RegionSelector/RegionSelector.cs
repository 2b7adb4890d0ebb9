using System;
using RECT = Fenvoria.Capture.MonitorInfo.RECT;

namespace Fenvoria.UI.RegionSelector;

/// <summary>
/// Runs the drag-a-rectangle selections of the pipeline, one at a time, each in a fresh
/// <see cref="RegionSelectorOverlay"/> over the whole virtual screen. The callback gets the rect in
/// global physical pixels, or null on cancel, once the overlay is gone, so a capture can start at
/// once.
/// </summary>
public sealed class RegionSelector
{
    private RegionSelectorOverlay? _overlay;

    public void Begin(string prompt, RECT? anchor, string chipTitle, int chipWidth, int chipHeight,
        Action<RECT?> onComplete)
    {
        // A selection still open ends with null first, so every Begin's callback runs exactly once.
        Cancel();
        var overlay = new RegionSelectorOverlay(prompt, anchor, chipTitle, chipWidth, chipHeight);
        _overlay = overlay;
        overlay.Closed += (_, _) =>
        {
            // Cleared before the callback, which may Begin the next step straight away.
            if (ReferenceEquals(_overlay, overlay)) _overlay = null;
            onComplete(overlay.Result);
        };
        overlay.Show();
        // Activated so Esc reaches it.
        overlay.Activate();
    }

    /// <summary>
    /// Ends the open selection with null (Close raises Closed synchronously); does nothing when
    /// none is open.
    /// </summary>
    public void Cancel() => _overlay?.Close();
}

using System;
using System.Text.Json.Serialization;
using RECT = Fenvoria.Capture.MonitorInfo.RECT;

namespace Fenvoria.Models;

/// <summary>
/// A named capture + output rectangle pair, in global physical pixels, stored in settings.json
/// so a setup can be loaded again with one click.
/// </summary>
public sealed class SavedRegion
{
    public string Name { get; set; } = "";

    public int CaptureLeft { get; set; }
    public int CaptureTop { get; set; }
    public int CaptureRight { get; set; }
    public int CaptureBottom { get; set; }

    public int OutputLeft { get; set; }
    public int OutputTop { get; set; }
    public int OutputRight { get; set; }
    public int OutputBottom { get; set; }

    /// <summary>Unix seconds of the last load or save of this region.</summary>
    public long LastUsedUnixSeconds { get; set; }

    public RECT CaptureRect() => new() { Left = CaptureLeft, Top = CaptureTop, Right = CaptureRight, Bottom = CaptureBottom };
    public RECT OutputRect() => new() { Left = OutputLeft, Top = OutputTop, Right = OutputRight, Bottom = OutputBottom };

    /// <summary>True when every one of the eight edges is within tolerance of the stored one.</summary>
    public bool RectsNearlyMatch(
        int captureLeft, int captureTop, int captureRight, int captureBottom,
        int outputLeft, int outputTop, int outputRight, int outputBottom, int tolerance)
    {
        bool Near(int a, int b) => Math.Abs(a - b) <= tolerance;
        return Near(CaptureLeft, captureLeft) && Near(CaptureTop, captureTop)
            && Near(CaptureRight, captureRight) && Near(CaptureBottom, captureBottom)
            && Near(OutputLeft, outputLeft) && Near(OutputTop, outputTop)
            && Near(OutputRight, outputRight) && Near(OutputBottom, outputBottom);
    }

    /// <summary>"800×600 → 400×300": capture size, then output size.</summary>
    [JsonIgnore]
    public string DisplayDimensions =>
        $"{CaptureRight - CaptureLeft}×{CaptureBottom - CaptureTop} → {OutputRight - OutputLeft}×{OutputBottom - OutputTop}";
}

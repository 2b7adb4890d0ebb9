using System;

namespace Fenvoria.Models;

/// <summary>
/// User-tunable cosmetic style for the always-on sidecar output panel.
/// Stored inside <see cref="Settings.AppSettings"/>.
/// </summary>
public sealed class OutputStyle : IEquatable<OutputStyle>
{
    // Defaults: accent orange border, near-black background, white primary font.
    public CodableRgba BorderColor { get; set; } = new(0.969, 0.498, 0.220, 0.95);
    public double BorderWidth { get; set; } = 2.0;
    public CodableRgba BackgroundColor { get; set; } = new(0.058, 0.055, 0.082, 1.0);
    public CodableRgba FontColor { get; set; } = new(1.0, 1.0, 1.0, 1.0);
    public double FontSize { get; set; } = 16.0;

    public static OutputStyle Default => new();

    /// <summary>
    /// Colours are deep-copied because CodableRgba is mutable and shared instances would leak edits
    /// between styles.
    /// </summary>
    public OutputStyle Clone() => new()
    {
        BorderColor = BorderColor.Clone(),
        BorderWidth = BorderWidth,
        BackgroundColor = BackgroundColor.Clone(),
        FontColor = FontColor.Clone(),
        FontSize = FontSize,
    };

    public bool Equals(OutputStyle? other) =>
        other is not null
        && BorderColor.Equals(other.BorderColor)
        && Math.Abs(BorderWidth - other.BorderWidth) < 1e-4
        && BackgroundColor.Equals(other.BackgroundColor)
        && FontColor.Equals(other.FontColor)
        && Math.Abs(FontSize - other.FontSize) < 1e-4;

    public override bool Equals(object? obj) => obj is OutputStyle other && Equals(other);
    // The width and font size compare with a tolerance, so only the colours are hashed.
    public override int GetHashCode() => HashCode.Combine(
        BorderColor, BackgroundColor, FontColor);
}

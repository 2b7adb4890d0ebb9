using System;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Fenvoria.Models;

/// <summary>
/// RGBA colour encoded as four doubles in [0, 1]. Serialises to a flat
/// `{ "r": …, "g": …, "b": …, "a": … }` so settings.json stays diff-friendly
/// and human-editable.
/// </summary>
public sealed class CodableRgba : IEquatable<CodableRgba>
{
    public double R { get; set; }
    public double G { get; set; }
    public double B { get; set; }
    public double A { get; set; }

    [JsonConstructor]
    public CodableRgba(double r, double g, double b, double a)
    {
        // Values outside [0, 1], including values read from settings.json, are clamped on
        // construction; the property setters, however, do not clamp.
        R = Clamp01(r);
        G = Clamp01(g);
        B = Clamp01(b);
        A = Clamp01(a);
    }

    public CodableRgba Clone() => new(R, G, B, A);

    /// <summary>WPF Color.</summary>
    [JsonIgnore]
    public System.Windows.Media.Color WpfColor => System.Windows.Media.Color.FromArgb(
        (byte)Math.Round(A * 255),
        (byte)Math.Round(R * 255),
        (byte)Math.Round(G * 255),
        (byte)Math.Round(B * 255));

    [JsonIgnore]
    public System.Windows.Media.SolidColorBrush WpfBrush => new(WpfColor);

    /// <summary>"#RRGGBB · alpha%" display string. Used for in-app colour readouts.</summary>
    [JsonIgnore]
    public string HexString
    {
        get
        {
            int rr = (int)Math.Round(R * 255);
            int gg = (int)Math.Round(G * 255);
            int bb = (int)Math.Round(B * 255);
            // Alpha is shown as a percentage, not a byte: 0.95 shows as 95%.
            int pct = (int)Math.Round(A * 100);
            return $"#{rr:X2}{gg:X2}{bb:X2} · {pct}%";
        }
    }

    public bool Equals(CodableRgba? other) =>
        other is not null
        && Math.Abs(other.R - R) < 0.0001
        && Math.Abs(other.G - G) < 0.0001
        && Math.Abs(other.B - B) < 0.0001
        && Math.Abs(other.A - A) < 0.0001;

    public override bool Equals(object? obj) => obj is CodableRgba other && Equals(other);
    /// <summary>
    /// Equals uses a tolerance, and no hash of the values keeps every pair of equal colours on one
    /// hash, so all colours share one.
    /// </summary>
    public override int GetHashCode() => 0;

    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
}

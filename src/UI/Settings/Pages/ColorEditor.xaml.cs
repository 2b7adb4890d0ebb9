using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenvoria.Models;

namespace Fenvoria.UI.Settings.Pages;

/// <summary>
/// Swatch, "#RRGGBB · alpha%" readout and one slider per channel (red, green, blue 0-255, alpha
/// 0-100%). Only slider moves by the user raise <see cref="ColorChanged"/>.
/// </summary>
public partial class ColorEditor : UserControl
{
    private CodableRgba _value = new(0, 0, 0, 1);

    /// <summary>
    /// Set while the sliders are filled from <see cref="Value"/>, so those moves are not reported
    /// as user edits.
    /// </summary>
    private bool _suppressEvents;

    /// <summary>Raised with a new colour object on each user edit of a channel.</summary>
    public event Action<CodableRgba>? ColorChanged;

    public ColorEditor()
    {
        InitializeComponent();
        Refresh();
    }

    public CodableRgba Value
    {
        get => _value;
        set
        {
            _value = value;
            _suppressEvents = true;
            try
            {
                RedSlider.Value = Math.Round(value.R * 255);
                GreenSlider.Value = Math.Round(value.G * 255);
                BlueSlider.Value = Math.Round(value.B * 255);
                AlphaSlider.Value = Math.Round(value.A * 100);
            }
            finally
            {
                _suppressEvents = false;
            }
            Refresh();
        }
    }

    private void Channel_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent applies the XAML ranges, before every
        // slider field is assigned.
        if (_suppressEvents || !IsInitialized) return;
        // Only the moved channel changes; the others keep their stored values rather than the
        // slider's rounded ones. A fresh object, so the colour the page stored is never mutated.
        var c = _value.Clone();
        if (sender == RedSlider) c.R = e.NewValue / 255;
        else if (sender == GreenSlider) c.G = e.NewValue / 255;
        else if (sender == BlueSlider) c.B = e.NewValue / 255;
        else c.A = e.NewValue / 100;
        _value = c;
        Refresh();
        ColorChanged?.Invoke(c);
    }

    private void Refresh()
    {
        var brush = new SolidColorBrush(_value.WpfColor);
        brush.Freeze();
        Swatch.Background = brush;
        HexText.Text = _value.HexString;
    }
}

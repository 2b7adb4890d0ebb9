/*
 * Loads brand PNGs embedded as application resources, each decoded to a fixed pixel width, and
 * exposes them as shared read-only image sources. All seven properties are built by the static
 * initializer, so every image is decoded together when the class is first initialized.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fenvoria.UI.Theme;

public static class BrandIcons
{
    private const string AppIconUri      = "pack://application:,,,/Brand/app-icon.png";
    private const string MarkUri         = "pack://application:,,,/Brand/mark.png";
    private const string WordmarkLightUri = "pack://application:,,,/Brand/wordmark-light.png";
    private const string WordmarkDarkUri  = "pack://application:,,,/Brand/wordmark-dark.png";
    private const string WordmarkTextLightUri = "pack://application:,,,/Brand/wordmark-text-light.png";
    private const string WordmarkTextDarkUri  = "pack://application:,,,/Brand/wordmark-text-dark.png";

    private static ImageSource LoadDecoded(string packUri, int decodePixelWidth)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(packUri, UriKind.Absolute);
        // OnLoad reads the whole image during EndInit, so the bitmap keeps nothing open on the
        // resource afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so the height scales to keep the aspect ratio; the app icon is
        // decoded twice, at 64 px for the window and at 256 px for the hero.
        bmp.DecodePixelWidth = decodePixelWidth;
        bmp.EndInit();
        // Freezing makes the bitmap immutable, so the single instance can be shared across threads
        // and elements.
        bmp.Freeze();
        return bmp;
    }

    public static ImageSource WindowIcon  { get; } = LoadDecoded(AppIconUri, 64);
    public static ImageSource HeroIcon    { get; } = LoadDecoded(AppIconUri, 256);
    public static ImageSource Mark        { get; } = LoadDecoded(MarkUri, 256);
    public static ImageSource WordmarkLight { get; } = LoadDecoded(WordmarkLightUri, 720);
    public static ImageSource WordmarkDark  { get; } = LoadDecoded(WordmarkDarkUri, 720);
    public static ImageSource WordmarkTextDark  { get; } = LoadDecoded(WordmarkTextDarkUri, 480);
    public static ImageSource WordmarkTextLight { get; } = LoadDecoded(WordmarkTextLightUri, 480);
}

using System;
using System.IO;
using Serilog;

namespace Fenvoria.Settings;

public static class AppLanguageExtensions
{
    /// <summary>
    /// Map an <see cref="AppLanguage"/> to a <see cref="System.Globalization.CultureInfo"/>.
    /// <c>Auto</c> delegates to the OS display language with sensible fallbacks.
    /// </summary>
    public static System.Globalization.CultureInfo ToCulture(this AppLanguage lang)
    {
        // Every value other than the four explicit languages, including Auto, falls through to the
        // OS language check.
        return lang switch
        {
            AppLanguage.ChineseSimplified => System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
            AppLanguage.English          => System.Globalization.CultureInfo.GetCultureInfo("en"),
            AppLanguage.Japanese         => System.Globalization.CultureInfo.GetCultureInfo("ja"),
            AppLanguage.Korean           => System.Globalization.CultureInfo.GetCultureInfo("ko"),
            _                            => DetectSystemPreference(),
        };
    }

    /// <summary>Return the CultureInfo that matches the current OS display language
    /// when we support it, otherwise falling back to English.</summary>
    private static System.Globalization.CultureInfo DetectSystemPreference()
    {
        try
        {
            // Only the language prefix matters, so "zh-TW" and "zh-HK" also map to Simplified
            // Chinese, and any unmatched or empty name ends in English.
            var os = System.Globalization.CultureInfo.InstalledUICulture?.Name ?? "";
            if (os.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
            if (os.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return System.Globalization.CultureInfo.GetCultureInfo("ja");
            if (os.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) return System.Globalization.CultureInfo.GetCultureInfo("ko");
        }
        catch { }
        return System.Globalization.CultureInfo.GetCultureInfo("en");
    }
}

/// <summary>
/// User-writable data root. Two modes:
///
/// 1. <b>Portable</b> (default whenever the app runs from a folder it can write
///    to): everything lives under <c>&lt;app folder&gt;\data\</c> — settings,
///    credentials and logs.
///
/// 2. <b>Installed</b> (fallback): <c>%APPDATA%\Fenvoria\</c>. Reached only if
///    the app folder is not writable.
///
/// The decision is made once (lazily) by probing whether
/// <c>&lt;app dir&gt;\data</c> is writable.
/// </summary>
public static class AppPaths
{
    /// <summary>Reverse-DNS bundle identifier of the app.</summary>
    public const string BundleId = "com.zennenex.fenvoria";

    /// <summary>Absolute root for all user-writable state. Lazily resolved once.</summary>
    public static string UserData => _userDataLazy.Value;

    /// <summary>
    /// Each of these reads UserData, so the first access to any of them triggers the writability
    /// probe.
    /// </summary>
    public static string SettingsFile   => Path.Combine(UserData, "settings.json");
    public static string CredentialsFile => Path.Combine(UserData, "credentials.json");
    public static string AuthFile       => Path.Combine(UserData, "auth.json");
    public static string Logs           => Path.Combine(UserData, "logs");

    /// <summary>Ensure every well-known subdirectory exists. Safe to call multiple times.</summary>
    public static void EnsureDirs()
    {
        // CreateDirectory does nothing when the folder already exists, which is why repeated calls
        // are harmless.
        Directory.CreateDirectory(UserData);
        Directory.CreateDirectory(Logs);
    }

    /// <summary>True when user data lives in the portable folder beside the app;
    /// false when we've fallen back to <c>%APPDATA%</c>.</summary>
    public static bool IsPortable { get; private set; }

    /// <summary>
    /// Any failure to create or write the folder, whether access denied, read-only media or a bad
    /// path, selects the roaming folder instead of throwing.
    /// </summary>
    private static string ResolveUserDataRoot()
    {
        var portable = Path.Combine(AppContext.BaseDirectory, "data");
        try
        {
            Directory.CreateDirectory(portable);
            // Write a tiny probe file to confirm the folder is writable.
            var probe = Path.Combine(portable, ".write-probe");
            // Creating the directory can succeed on a folder that still refuses new files, so only
            // an actual write proves it is usable.
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            IsPortable = true;
            return portable;
        }
        catch
        {
            IsPortable = false;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),   // %APPDATA%
                "Fenvoria");
        }
    }

    /// <summary>
    /// Lazy defaults to thread-safe execution, so the probe runs once even when UserData is first
    /// read from several threads, and IsPortable is set before any caller sees the path.
    /// </summary>
    private static readonly System.Lazy<string> _userDataLazy = new(ResolveUserDataRoot);
}

namespace Fenvoria.Settings;

/// <summary>
/// UI language choice. Stored in settings.json as its number, so values keep their order; new
/// languages go at the end.
/// </summary>
public enum AppLanguage
{
    /// <summary>Follows the OS display language (see AppLanguageExtensions.ToCulture).</summary>
    Auto = 0,
    English,
    ChineseSimplified,
    Japanese,
    Korean,
}

using System.Globalization;
using System.Resources;

namespace Fenvoria.I18n;

/// <summary>
/// Looks up localized strings from the Fenvoria.Resources.Strings resources.
/// The active culture defaults to the system culture but can be
/// forced via <see cref="ApplyCulture"/>, which also updates the thread
/// UI culture so bindings pick up the new strings without restart.
///
/// Using a hand-rolled singleton over an indexer rather than WPF's built-in
/// resource binding so non-XAML code can reach the same lookup via one expression.
/// </summary>
public sealed class LocalizationManager : System.ComponentModel.INotifyPropertyChanged
{
    public static LocalizationManager Instance { get; } = new();

    private readonly ResourceManager _resources;

    /// <summary>Fires when the active culture changes so bindings can re-evaluate.</summary>
    public event EventHandler? CultureChanged;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private LocalizationManager()
    {
        _resources = new ResourceManager("Fenvoria.Resources.Strings", typeof(LocalizationManager).Assembly);
    }

    /// <summary>
    /// Returns the localized string for <paramref name="key"/> in the current
    /// UI culture, or the key itself if no match exists (so untranslated UI
    /// surfaces `KEY_NAME` and makes the miss obvious during testing rather
    /// than a silent empty label).
    /// </summary>
    public string this[string key] => LookupString(key);

    public string LookupString(string key)
    {
        // Null or empty keys yield an empty string, since GetString rejects a null name.
        if (string.IsNullOrEmpty(key)) return string.Empty;
        try
        {
            // GetString walks the culture's parent chain down to the neutral resources, so a key
            // missing only in the active language still finds a base string.
            var value = _resources.GetString(key, CultureInfo.CurrentUICulture);
            // An empty translation counts as missing and shows the key instead.
            return string.IsNullOrEmpty(value) ? key : value;
        }
        catch (Exception ex)
        {
            // Lookup failures are logged and the key returned, so a bad resource never breaks a
            // binding.
            Logging.Log.Warn($"LocalizationManager: missing key '{key}' ({ex.Message})");
            return key;
        }
    }

    /// <summary>
    /// Sets both the current thread UI culture and the default thread UI
    /// culture. Raises PropertyChanged("Item[]") so any XAML indexer
    /// binding re-reads.
    /// </summary>
    public void ApplyCulture(CultureInfo culture)
    {
        // A null culture leaves the language unchanged and raises no events.
        if (culture is null) return;
        Thread.CurrentThread.CurrentUICulture = culture;
        // Threads that haven't set their own UI culture also pick up the new language.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // The indexer [] getter is what XAML binds through — Binding Path is
        // "[KEY]" so the notification name has to be literally "Item[]" (the
        // CLR default indexer name on classes that don't rename it). Raising
        // any other name leaves bindings stuck on their startup values.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}

using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Fenvoria.I18n;

/// <summary>
/// Inline markup that resolves to a one-way <c>{Binding [key], Source={x:Static LocalizationManager.Instance}}</c>
/// so the text is looked up through the localization singleton. Usage:
/// <code>
/// &lt;Button Content="{l:Loc KeyName}"/&gt;
/// &lt;MenuItem Header="{l:Loc Tray_Open}"/&gt;
/// </code>
/// An empty key resolves to an empty string.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    [ConstructorArgument("Key")]
    public string Key { get; set; }

    public LocExtension()
    {
        Key = string.Empty;
    }

    public LocExtension(string key)
    {
        // A null key is stored as empty, which ProvideValue turns into an empty string.
        Key = key ?? string.Empty;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (string.IsNullOrEmpty(Key)) return string.Empty;

        // The bracketed path binds through the source's string indexer, so each lookup goes to
        // LocalizationManager.Instance[Key].
        var path = "[" + Key + "]";

        var binding = new Binding
        {
            Source = LocalizationManager.Instance,
            Path   = new System.Windows.PropertyPath(path),
            Mode   = BindingMode.OneWay
        };

        return binding.ProvideValue(serviceProvider);
    }
}

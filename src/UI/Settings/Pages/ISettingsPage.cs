namespace Fenvoria.UI.Settings.Pages;

/// <summary>A page hosted by the settings window.</summary>
public interface ISettingsPage
{
    /// <summary>Called each time the page is shown, so it re-reads the current settings.</summary>
    void OnEnteringView();
}

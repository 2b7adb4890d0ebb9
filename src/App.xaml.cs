using System.ComponentModel;
using System.Windows;
using Fenvoria.Auth;
using Fenvoria.Hotkey;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Models;
using Fenvoria.Realtime;
using Fenvoria.Settings;
using Fenvoria.Translation;
using Fenvoria.UI.Home;
using Fenvoria.UI.Theme;
using Fenvoria.Update;

namespace Fenvoria;

/// <summary>
/// Entry point. Starts the services in the order they depend on each other, owns the screen
/// pipeline, the voice and conversation controllers and the translate/flash hotkeys, and shows the
/// main window; on exit it disposes what it owns.
/// </summary>
public partial class App : Application
{
    private readonly GlobalHotkey _translateHotkey = new();
    private readonly GlobalHotkey _flashHotkey = new();
    private VoiceInputController _voice = null!;

    internal TranslationPipeline Pipeline { get; private set; } = null!;
    internal ConversationController Conversation { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Init();
        AppSettings.Initialize();
        AuthStore.DeleteLegacyCredentialsIfPresent();
        AuthService.Shared.LoadSavedSession();
        LocalizationManager.Instance.ApplyCulture(AppSettings.Shared.Language.ToCulture());
        AppSettings.Shared.PropertyChanged += OnSettingsChanged;
        FenvoriaServerClient.WarmupConnectionFireAndForget();

        // The controllers' field initialisers bind AuthService, so they come after it.
        Pipeline = new TranslationPipeline();
        _voice = new VoiceInputController(Pipeline.OutputController);
        Conversation = new ConversationController();
        // The output window's Stop ends the translation and brings back the main window that the
        // pipeline closed for the selection.
        Pipeline.OutputController.StopRequested += () =>
        {
            Pipeline.Stop();
            HomeWindow.ShowOrFocus();
        };

        _translateHotkey.Pressed += Pipeline.Toggle;
        _flashHotkey.Pressed += Pipeline.BeginFlashTranslate;
        InstallHotkey(_translateHotkey, AppSettings.Shared.Hotkey, "Translate");
        InstallHotkey(_flashHotkey, AppSettings.Shared.FlashHotkey, "Flash");

        // Every window that takes an icon shows the brand one.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => ((Window)sender).Icon ??= BrandIcons.WindowIcon));
        HomeWindow.ShowOrFocus();
        _ = UpdateService.Shared.CheckAsync();
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.Language))
            LocalizationManager.Instance.ApplyCulture(AppSettings.Shared.Language.ToCulture());
        else if (e.PropertyName == nameof(AppSettings.Hotkey))
            InstallHotkey(_translateHotkey, AppSettings.Shared.Hotkey, "Translate");
        else if (e.PropertyName == nameof(AppSettings.FlashHotkey))
            InstallHotkey(_flashHotkey, AppSettings.Shared.FlashHotkey, "Flash");
    }

    private static void InstallHotkey(GlobalHotkey hotkey, HotkeyCombo combo, string name)
    {
        if (hotkey.Install(combo))
            Log.Info($"{name} hotkey installed: {combo.DisplayString}");
        else
            Log.Warn($"{name} hotkey registration failed for {combo.DisplayString} — combo may already be taken.");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        HomeWindow.DisposeAppAudio();
        Conversation.Dispose();
        _voice.Dispose();
        Pipeline.Dispose();
        _translateHotkey.Dispose();
        _flashHotkey.Dispose();
        base.OnExit(e);
    }
}

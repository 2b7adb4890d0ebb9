using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenvoria.Logging;
using Fenvoria.Models;

namespace Fenvoria.Settings;

/// <summary>
/// Settings store backed by the settings JSON file. It raises PropertyChanged
/// on any change and, once the store is ready, saves the file synchronously.
/// </summary>
public sealed class AppSettings : INotifyPropertyChanged
{
    /// <summary>
    /// Null until Initialize runs. Reading it earlier yields null, not a default store.
    /// </summary>
    public static AppSettings Shared { get; private set; } = null!;

    /// <summary>Model identifiers surfaced in the model picker: the default
    /// "gemini-3.1-flash-lite" and the "smarter for tough text" pick
    /// "gemini-3.5-flash".</summary>
    public static IReadOnlyList<string> AvailableModels { get; } =
        new[] { ModelIdFast, ModelIdQuality };

    /// <summary>Default fast model.</summary>
    public const string ModelIdFast = "gemini-3.1-flash-lite";
    /// <summary>Higher-accuracy choice for hard game text.</summary>
    public const string ModelIdQuality = "gemini-3.5-flash";

    /// <summary>
    /// Keys in the file are the camel-cased DTO property names. Renaming a DTO property orphans the
    /// stored value, which then loads as its default. Nulls are written explicitly, and ToSettings
    /// treats them like absent keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private HotkeyCombo _hotkey = HotkeyCombo.Default;
    private HotkeyCombo _flashHotkey = new(83u, 3u);
    /// <summary>Push-to-talk voice input hotkey. v0.3.0.</summary>
    private HotkeyCombo _voiceHotkey = new(68u, 3u);
    private string? _voiceInputDeviceId;
    private string _modelName = ModelIdFast;
    /// <summary>
    /// Field initializers run for every new instance, including the one ToSettings creates. Culture
    /// detection therefore runs on every load, even when the file overrides the result.
    /// </summary>
    private string _targetLanguage = DetectDefaultTargetLanguage();
    private string _gameName = string.Empty;
    private double _pollIntervalSeconds = 3.0;
    private bool _hideOriginal;
    private AppLanguage _language;
    private OutputStyle _outputStyle = OutputStyle.Default;

    // Translate-Text manual pane — its own target language and model. v0.3.1.
    private string _manualTargetLanguage = DetectDefaultManualLanguage();
    private string _manualModelName = ModelIdFast;

    // Per-feature target languages (v0.3.3) — each tab keeps its own so users
    // can flip tabs without re-pinning the language.
    private string _appAudioTargetLanguage = "";
    /// <summary>App-Audio overlay volume slider. v0.3.3.</summary>
    private double _appAudioVolume = 1.0;

    /// <summary>Last sub-window rect for App-Audio mode, stored as
    /// <c>"x;y;w;h"</c>. v0.5.2.</summary>
    private string _appAudioSubWindowRect = "";

    /// <summary>Conversation Mode target language. v0.5.4.</summary>
    private string _conversationTargetLanguage = "";

    /// <summary>Preferred microphone for conversation mode.</summary>
    private string? _conversationMicDeviceId;

    /// <summary>Hotkey for conversation mode.</summary>
    private HotkeyCombo _conversationHotkey = new(70u, 3u);

    /// <summary>Monitor toggle in conversation mode.</summary>
    private bool _conversationMonitorEnabled;

    /// <summary>Skip hotkey-recording confirm for “Change hotkey”.</summary>
    private bool _conversationSkipHotkeyConfirm;

    /// <summary>Dismiss the first-time hotkey explanation modal.</summary>
    private bool _conversationGuideDontShow;
    private List<SavedRegion> _savedRegions = new();
    private string? _currentRegionName;
    /// <summary>
    /// Stays false while LoadOrDefault builds the instance, so a loaded or default store is only
    /// written to disk after its first real change.
    /// </summary>
    private bool _ready; // suppress saving while the store is being constructed

    public static void Initialize()
    {
        // Makes sure the settings folder exists before the first load; LoadOrDefault does not
        // create it itself.
        AppPaths.EnsureDirs();
        Shared = LoadOrDefault();
        // _ready is set only after Shared is assigned. Any Set call made while loading therefore
        // raises no save, and defaults are not persisted until something changes.
        Shared._ready = true;
    }

    /// <summary>
    /// First-launch default for the Target Language setting. Reads the current
    /// UI culture name. Chinese variants resolve to Traditional or Simplified
    /// Chinese; Japanese and Korean resolve to the matching language; everything
    /// else lands on English.
    /// </summary>
    private static string DetectDefaultTargetLanguage()
    {
        try
        {
            // The invariant culture has an empty name and ends up as English.
            var name = System.Globalization.CultureInfo.CurrentUICulture?.Name ?? "";
            // Traditional includes ZH-TW, ZH-HK, ZH-MO, plus the explicit zh-Hant tag.
            if (name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
            {
                return "Traditional Chinese";
            }
            // Reached by the remaining Chinese names, e.g. "zh-CN", "zh-SG" or "zh-Hans".
            if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                return "Simplified Chinese";
            }
            if (name.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
            {
                return "Japanese";
            }
            if (name.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
            {
                return "Korean";
            }
        }
        catch
        {
            // Best-effort detection — fall through to the English default on
            // any issue (missing culture, etc.). Not fatal.
        }
        return "English";
    }

    /// <summary>v0.5.1 — Translate-Text's manual-pane default. Chinese-locale
    /// machines default to English; every other locale (e.g. a Japanese OS)
    /// defaults to Simplified Chinese.</summary>
    private static string DetectDefaultManualLanguage()
    {
        var target = DetectDefaultTargetLanguage();
        // Example: zh-TW gives "Traditional Chinese" and so English here; ja-JP gives "Japanese"
        // and so Simplified Chinese.
        return target.Contains("Chinese", StringComparison.OrdinalIgnoreCase)
            ? "English"
            : "Simplified Chinese";
    }

    public HotkeyCombo Hotkey { get => _hotkey; set => Set(ref _hotkey, value); }
    public HotkeyCombo FlashHotkey { get => _flashHotkey; set => Set(ref _flashHotkey, value); }
    public HotkeyCombo VoiceHotkey { get => _voiceHotkey; set => Set(ref _voiceHotkey, value); }
    public string? VoiceInputDeviceId { get => _voiceInputDeviceId; set => Set(ref _voiceInputDeviceId, value); }
    public string ModelName { get => _modelName; set => Set(ref _modelName, value); }
    public string TargetLanguage { get => _targetLanguage; set => Set(ref _targetLanguage, value); }
    public string GameName { get => _gameName; set => Set(ref _gameName, value); }
    public double PollIntervalSeconds { get => _pollIntervalSeconds; set => Set(ref _pollIntervalSeconds, value); }
    public bool HideOriginal { get => _hideOriginal; set => Set(ref _hideOriginal, value); }
    public AppLanguage Language { get => _language; set => Set(ref _language, value); }
    public OutputStyle OutputStyle { get => _outputStyle; set => Set(ref _outputStyle, value); }

    // Manual-pane target/model — see backing fields above. v0.3.1.
    public string ManualTargetLanguage { get => _manualTargetLanguage; set => Set(ref _manualTargetLanguage, value); }
    public string ManualModelName { get => _manualModelName; set => Set(ref _manualModelName, value); }

    // App-Audio pane target & overlay volume.
    public string AppAudioTargetLanguage { get => _appAudioTargetLanguage; set => Set(ref _appAudioTargetLanguage, value); }
    /// <summary>App-Audio overlay window volume slider. v0.3.3.</summary>
    public double AppAudioVolume { get => _appAudioVolume; set => Set(ref _appAudioVolume, value); }
    /// <summary>App-Audio sub-window position+size, stored <c>"x;y;w;h"</c>. v0.5.2.</summary>
    public string AppAudioSubWindowRect { get => _appAudioSubWindowRect; set => Set(ref _appAudioSubWindowRect, value); }

    /// <summary>Conversation Mode target language. v0.5.4.</summary>
    public string ConversationTargetLanguage { get => _conversationTargetLanguage; set => Set(ref _conversationTargetLanguage, value); }

    public string? ConversationMicDeviceId { get => _conversationMicDeviceId; set => Set(ref _conversationMicDeviceId, value); }

    public HotkeyCombo ConversationHotkey { get => _conversationHotkey; set => Set(ref _conversationHotkey, value); }

    public bool ConversationMonitorEnabled { get => _conversationMonitorEnabled; set => Set(ref _conversationMonitorEnabled, value); }

    public bool ConversationSkipHotkeyConfirm { get => _conversationSkipHotkeyConfirm; set => Set(ref _conversationSkipHotkeyConfirm, value); }

    public bool ConversationGuideDontShow { get => _conversationGuideDontShow; set => Set(ref _conversationGuideDontShow, value); }
    /// <summary>
    /// Assigning null stores an empty list, so SavedRegions is never null through this setter.
    /// </summary>
    public List<SavedRegion> SavedRegions { get => _savedRegions; set => Set(ref _savedRegions, value ?? new List<SavedRegion>()); }
    public string? CurrentRegionName { get => _currentRegionName; set => Set(ref _currentRegionName, value); }

    private static AppSettings LoadOrDefault()
    {
        try
        {
            // No file means constructor defaults, including the culture-based languages. Nothing
            // is written until a property changes.
            if (!File.Exists(AppPaths.SettingsFile)) return new AppSettings();
            using var stream = File.OpenRead(AppPaths.SettingsFile);
            var dto = JsonSerializer.Deserialize<SettingsDto>(stream, JsonOptions);
            // The JSON literal null deserializes to no object. It is treated like a missing file.
            if (dto == null) return new AppSettings();
            var loaded = dto.ToSettings();
            // Migration: unless the file already records OpacityResetApplied, a
            // stored BackgroundColor.A below 0.5 is bumped to 1.0 once.
            if (dto.OpacityResetApplied != true && loaded.OutputStyle.BackgroundColor.A < 0.5)
            {
                var migrated = loaded.OutputStyle.Clone();
                migrated.BackgroundColor = new CodableRgba(
                    migrated.BackgroundColor.R,
                    migrated.BackgroundColor.G,
                    migrated.BackgroundColor.B,
                    1.0);
                // Assigned to the field, not the property, so loading neither notifies listeners
                // nor writes the file.
                loaded._outputStyle = migrated;
                Log.Info("AppSettings: applied v0.2.6 opacity reset migration (BackgroundColor.A bumped to 1.0).");
            }
            // Set through the field, so this raises no PropertyChanged and no save. It is set even
            // when alpha was already 0.5 or more, so the migration never runs again. The file
            // records the flag on the next save caused by any change.
            loaded._opacityResetApplied = true;
            return loaded;
        }
        catch (Exception ex)
        {
            // Any read or parse error discards the whole file in favour of defaults. That file is
            // overwritten on the next change.
            Log.Warn($"Could not load settings.json — falling back to defaults: {ex.Message}");
            return new AppSettings();
        }
    }

    /// <summary>
    /// True for a store built from defaults (no file or an unreadable one): it holds no legacy
    /// opacity, so the migration must not reset the user's opacity on the next load.
    /// </summary>
    private bool _opacityResetApplied = true;

    /// <summary>
    /// Only the loader changes this. It has to reach the file for the migration to be skipped on
    /// later launches.
    /// </summary>
    public bool OpacityResetApplied { get => _opacityResetApplied; private set => Set(ref _opacityResetApplied, value); }

    private void SaveToDisk()
    {
        try
        {
            AppPaths.EnsureDirs();
            var dto = SettingsDto.From(this);
            // The JSON goes to a temp file first, then replaces the real file. A failure during
            // serialization leaves the previous settings.json untouched. A stale .tmp is
            // overwritten by the next File.Create.
            var tmp = AppPaths.SettingsFile + ".tmp";
            using (var stream = File.Create(tmp))
                JsonSerializer.Serialize(stream, dto, JsonOptions);
            File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
        }
        catch (Exception ex) { Log.Warn($"Settings save failed: {ex.Message}"); }
    }

    // ---------- INotifyPropertyChanged ----------
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Default equality is reference equality for List<SavedRegion>. Mutating the SavedRegions
        // list in place and assigning the same instance back raises no event and no save. Assign a
        // new list to persist the change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnChanged(name);
    }
    private void OnChanged(string? name)
    {
        // Listeners run before the save and see the new value. The save runs synchronously on the
        // caller's thread for every change.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (_ready) SaveToDisk();
    }

    /// <summary>Plain-DTO shape for the JSON file.</summary>
    private sealed class SettingsDto
    {
        public HotkeyCombo? Hotkey { get; set; }
        public HotkeyCombo? FlashHotkey { get; set; }
        public HotkeyCombo? VoiceHotkey { get; set; }
        public string? VoiceInputDeviceId { get; set; }
        public string? ModelName { get; set; }
        public string? TargetLanguage { get; set; }
        public string? GameName { get; set; }
        public double? PollIntervalSeconds { get; set; }
        public bool? HideOriginal { get; set; }
        public OutputStyle? OutputStyle { get; set; }

        public string? ManualTargetLanguage { get; set; }
        public string? ManualModelName { get; set; }
        public string? AppAudioTargetLanguage { get; set; }
        public double? AppAudioVolume { get; set; }
        public string? AppAudioSubWindowRect { get; set; }
        public string? ConversationTargetLanguage { get; set; }
        public string? ConversationMicDeviceId { get; set; }
        public HotkeyCombo? ConversationHotkey { get; set; }
        public bool? ConversationMonitorEnabled { get; set; }
        public bool? ConversationSkipHotkeyConfirm { get; set; }
        public bool? ConversationGuideDontShow { get; set; }

        public AppLanguage? Language { get; set; }
        public bool? OpacityResetApplied { get; set; }

        public List<SavedRegion>? SavedRegions { get; set; }
        public string? CurrentRegionName { get; set; }

        /// <summary>
        /// Copies references, not contents. SavedRegions and OutputStyle are serialized straight
        /// from the live store.
        /// </summary>
        public static SettingsDto From(AppSettings s) => new()
        {
            Hotkey = s.Hotkey,
            FlashHotkey = s.FlashHotkey,
            VoiceHotkey = s.VoiceHotkey,
            VoiceInputDeviceId = s.VoiceInputDeviceId,
            ModelName = s.ModelName,
            TargetLanguage = s.TargetLanguage,
            GameName = s.GameName,
            PollIntervalSeconds = s.PollIntervalSeconds,
            HideOriginal = s.HideOriginal,
            OutputStyle = s.OutputStyle,
            ManualTargetLanguage = s.ManualTargetLanguage,
            ManualModelName = s.ManualModelName,
            AppAudioTargetLanguage = s.AppAudioTargetLanguage,
            AppAudioVolume = s.AppAudioVolume,
            AppAudioSubWindowRect = s.AppAudioSubWindowRect,
            ConversationTargetLanguage = s.ConversationTargetLanguage,
            ConversationMicDeviceId = s.ConversationMicDeviceId,
            ConversationHotkey = s.ConversationHotkey,
            ConversationMonitorEnabled = s.ConversationMonitorEnabled,
            ConversationSkipHotkeyConfirm = s.ConversationSkipHotkeyConfirm,
            ConversationGuideDontShow = s.ConversationGuideDontShow,
            Language = s.Language,
            // Loading a legacy file without the flag runs the migration once;
            // the next save then writes the flag set.
            OpacityResetApplied = s._opacityResetApplied,
            SavedRegions = s.SavedRegions,
            CurrentRegionName = s.CurrentRegionName,
        };

        /// <summary>
        /// Writes fields directly, bypassing Set, so building the store raises no events and no
        /// saves. Each absent or null key keeps the constructor default, so older files missing
        /// newer keys still load.
        /// </summary>
        public AppSettings ToSettings()
        {
            var s = new AppSettings();
            if (Hotkey != null) s._hotkey = Hotkey;
            if (FlashHotkey != null) s._flashHotkey = FlashHotkey;
            if (VoiceHotkey != null) s._voiceHotkey = VoiceHotkey;
            if (VoiceInputDeviceId != null) s._voiceInputDeviceId = VoiceInputDeviceId;
            if (ModelName != null) s._modelName = ModelName;
            if (TargetLanguage != null) s._targetLanguage = TargetLanguage;
            if (GameName != null) s._gameName = GameName;
            if (PollIntervalSeconds.HasValue) s._pollIntervalSeconds = PollIntervalSeconds.Value;
            if (HideOriginal.HasValue) s._hideOriginal = HideOriginal.Value;
            if (OutputStyle != null) s._outputStyle = OutputStyle;
            if (ManualTargetLanguage != null) s._manualTargetLanguage = ManualTargetLanguage;
            if (ManualModelName != null) s._manualModelName = ManualModelName;
            if (AppAudioTargetLanguage != null) s._appAudioTargetLanguage = AppAudioTargetLanguage;
            if (AppAudioVolume.HasValue) s._appAudioVolume = AppAudioVolume.Value;
            if (AppAudioSubWindowRect != null) s._appAudioSubWindowRect = AppAudioSubWindowRect;
            if (ConversationTargetLanguage != null) s._conversationTargetLanguage = ConversationTargetLanguage;
            if (ConversationMicDeviceId != null) s._conversationMicDeviceId = ConversationMicDeviceId;
            if (ConversationHotkey != null) s._conversationHotkey = ConversationHotkey;
            if (ConversationMonitorEnabled.HasValue) s._conversationMonitorEnabled = ConversationMonitorEnabled.Value;
            if (ConversationSkipHotkeyConfirm.HasValue) s._conversationSkipHotkeyConfirm = ConversationSkipHotkeyConfirm.Value;
            if (ConversationGuideDontShow.HasValue) s._conversationGuideDontShow = ConversationGuideDontShow.Value;
            if (Language.HasValue) s._language = Language.Value;
            if (OpacityResetApplied.HasValue) s._opacityResetApplied = OpacityResetApplied.Value;
            // The deserialized list is adopted as-is, with no copy.
            if (SavedRegions != null) s._savedRegions = SavedRegions;
            if (CurrentRegionName != null) s._currentRegionName = CurrentRegionName;
            return s;
        }
    }
}

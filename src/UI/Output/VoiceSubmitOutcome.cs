namespace Fenvoria.UI.Output;

/// <summary>Result of ManualTranslationStore.SubmitVoiceAsync.</summary>
public enum VoiceSubmitOutcome
{
    Translated,
    /// <summary>The clip held no speech; the caller keeps recording.</summary>
    NoSpeech,
    Cancelled,
    Failed,
}

namespace Fenvoria.UI.Output;

/// <summary>What the output window's voice tray shows.</summary>
public enum VoiceUiState
{
    Idle = 0,
    Recording,
    Sending,
}

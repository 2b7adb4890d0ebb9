using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Fenvoria.Logging;

namespace Fenvoria.Realtime {
/// <summary>
/// Plays PCM16 audio through a dedicated WaveOut instance. Designed for the Realtime
/// conversation's model responses, which should not compete with translation audio
/// for the user's ear.
///
/// Audio enters as PCM16 mono 24 kHz (the model's native output format), is queued
/// into a NAudio BufferedWaveProvider, then routed through a VolumeSampleProvider
/// into WaveOut.
///
/// Interruption: Flush() drains the pending buffer so the user can speak over a
/// partial model response.
/// </summary>
public sealed class AppAudioPlayer : IDisposable {
  private const int ModelSampleRate = 24000;

  private readonly object _lock = new();

  private BufferedWaveProvider? _buffer;
  private VolumeSampleProvider? _volume;
  private WaveOut? _out;
  private bool _started;
  private bool _disposed;

  // Cached volume so changes set before Start() still apply.
  private float _pendingVolume = 1.0f;

  /// <summary>
  /// Multiplier applied to the model's audio after the PCM16 queue but before WaveOut.
  /// Range 0..4.0.
  /// </summary>
  public float Volume {
    get { lock (_lock) return _volume?.Volume ?? _pendingVolume; }
    set {
      // Out-of-range values are clamped, never rejected: -1 becomes 0 (silence) and 6 becomes 4 (a
      // fourfold gain).
      float clamped = value < 0f ? 0f : value > 4f ? 4f : value;
      lock (_lock) {
        _pendingVolume = clamped;
        if (_volume != null) _volume.Volume = clamped;
      }
    }
  }

  public bool Start() {
    lock (_lock) {
      // Repeated calls return the current state with no second device; once disposed, Start always
      // returns false.
      if (_disposed || _started) return _started;
      try {
        // At 24000 samples/s, 16-bit mono, 8 seconds holds 384,000 bytes of queued speech.
        _buffer = new BufferedWaveProvider(new WaveFormat(ModelSampleRate, 16, 1), TimeSpan.FromSeconds(8)) {
          // When the queue overflows (slow network or long pause), drop oldest rather
          // than blow up. Audio playback can ride out a brief gap that way.
          DiscardOnBufferOverflow = true,
        };
        _volume = new VolumeSampleProvider(_buffer.ToSampleProvider()) {
          Volume = _pendingVolume,
        };
        _out = new WaveOut();
        // Samples are converted back to 16-bit after the gain, so boosted peaks above full scale
        // are clamped at the conversion.
        _out.Init(_volume.ToWaveProvider16());
        _out.Play();
        _started = true;
        Log.Info("AppAudioPlayer: started " +
          $"(24k mono → default device, vol={_pendingVolume:0.00})");
        return true;
      } catch (Exception ex) {
        Log.Warn($"AppAudioPlayer: start failed: {ex.GetType().Name}: {ex.Message}");
        // A partial start is torn down so the next Start can retry from nothing.
        CleanupLocked();
        return false;
      }
    }
  }

  public void Enqueue(byte[] pcm) {
    // Null or empty chunks are ignored before taking the lock.
    if (pcm == null || pcm.Length == 0) return;
    lock (_lock) {
      // Audio arriving before Start or after Stop is dropped silently, not kept for later.
      if (!_started || _buffer == null) return;
      try {
        _buffer.AddSamples(pcm, 0, pcm.Length);
      } catch (Exception ex) {
        Log.Warn($"AppAudioPlayer: enqueue failed: {ex.Message}");
      }
    }
  }

  public void Flush() {
    lock (_lock) {
      // Only pending audio is cleared; playback continues and takes new Enqueue calls at once.
      try { _buffer?.ClearBuffer(); } catch { }
    }
  }

  public void Stop() {
    lock (_lock) {
      CleanupLocked();
    }
  }

  private void CleanupLocked() {
    if (_out != null) {
      try { _out.Stop(); } catch { }
      try { _out.Dispose(); } catch { }
      _out = null;
    }
    // Stop, unlike Dispose, leaves _disposed false, so Start can build a fresh pipeline.
    _buffer = null;
    _volume = null;
    if (_started) {
      _started = false;
      Log.Info("AppAudioPlayer: stopped");
    }
  }

  public void Dispose() {
    lock (_lock) {
      if (_disposed) return;
      _disposed = true;
      CleanupLocked();
    }
  }
}
}

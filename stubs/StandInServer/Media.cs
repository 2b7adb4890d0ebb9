// Part of the stand-in server for development on this machine.
// Small readers the stand-in for the translation API and live audio use in place of a language
// model: the size of a JPEG image, the header and samples of a PCM WAV file, and how loud
// 16-bit PCM audio is (to tell speech from silence).

namespace StandInServer;

public static class Jpeg
{
    /// <summary>
    /// Reads width and height from a JPEG: the SOI marker, then segments up to the first SOFn.
    /// Returns false when the bytes are not a JPEG.
    /// </summary>
    public static bool TryReadSize(byte[] data, out int width, out int height)
    {
        width = height = 0;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
        var pos = 2;
        while (pos + 4 <= data.Length)
        {
            if (data[pos] != 0xFF) return false;
            var marker = data[pos + 1];
            if (marker == 0xFF) { pos++; continue; }                                      // fill byte
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { pos += 2; continue; } // no length
            if (marker == 0xD9 || marker == 0xDA) return false;                            // EOI / SOS before any frame
            var length = (data[pos + 2] << 8) | data[pos + 3];
            if (length < 2 || pos + 2 + length > data.Length) return false;
            // SOF0..SOF15, except DHT (C4), JPG (C8) and DAC (CC).
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                if (length < 7) return false;
                height = (data[pos + 5] << 8) | data[pos + 6];
                width = (data[pos + 7] << 8) | data[pos + 8];
                return width > 0 && height > 0;
            }
            pos += 2 + length;
        }
        return false;
    }
}

/// <summary>The format and sample bytes of a 16-bit PCM WAV file.</summary>
public sealed record Wav(int SampleRate, int Channels, ReadOnlyMemory<byte> Samples)
{
    public double Seconds => Samples.Length / 2.0 / Channels / SampleRate;

    /// <summary>
    /// Reads RIFF/WAVE with a "fmt " chunk of format 1 (PCM, 16-bit) and a "data" chunk.
    /// Returns null with the reason when the bytes are not such a file.
    /// </summary>
    public static Wav? TryRead(byte[] data, out string error)
    {
        error = "audio is not a RIFF/WAVE file";
        if (data.Length < 12 || Ascii(data, 0) != "RIFF" || Ascii(data, 8) != "WAVE") return null;

        int? format = null, channels = null, sampleRate = null, bits = null;
        var pos = 12;
        while (pos + 8 <= data.Length)
        {
            var id = Ascii(data, pos);
            var size = BitConverter.ToUInt32(data, pos + 4);
            var start = pos + 8;
            var available = (int)Math.Min(size, (uint)(data.Length - start));
            if (id == "fmt ")
            {
                if (available < 16) { error = "WAV fmt chunk is too short"; return null; }
                format = BitConverter.ToUInt16(data, start);
                channels = BitConverter.ToUInt16(data, start + 2);
                sampleRate = BitConverter.ToInt32(data, start + 4);
                bits = BitConverter.ToUInt16(data, start + 14);
            }
            else if (id == "data")
            {
                if (format is null) { error = "WAV data chunk comes before the fmt chunk"; return null; }
                if (format != 1) { error = $"WAV audio format {format} is not PCM (1)"; return null; }
                if (bits != 16) { error = $"WAV has {bits}-bit samples; 16-bit PCM expected"; return null; }
                if (channels < 1 || sampleRate < 1) { error = "WAV fmt chunk has no channels or sample rate"; return null; }
                error = "";
                return new Wav(sampleRate!.Value, channels!.Value, data.AsMemory(start, available & ~1));
            }
            pos = start + available + (available & 1); // chunks are padded to an even size
        }
        error = format is null ? "WAV has no fmt chunk" : "WAV has no data chunk";
        return null;
    }

    private static string Ascii(byte[] data, int offset) =>
        offset + 4 <= data.Length ? System.Text.Encoding.ASCII.GetString(data, offset, 4) : "";
}

public static class Loudness
{
    /// <summary>RMS level, as a fraction of full scale, under which audio counts as silence.</summary>
    public const double SpeechThreshold = 0.01;

    /// <summary>RMS of 16-bit little-endian samples as a fraction of full scale (0..1).</summary>
    public static double Rms(ReadOnlySpan<byte> pcm16)
    {
        var n = pcm16.Length / 2;
        if (n == 0) return 0;
        double sum = 0;
        for (var i = 0; i < n; i++)
        {
            double s = (short)(pcm16[2 * i] | (pcm16[2 * i + 1] << 8));
            sum += s * s;
        }
        return Math.Sqrt(sum / n) / 32768.0;
    }

    /// <summary>Seconds of 20 ms windows whose RMS is over the speech threshold.</summary>
    public static double SpeechSeconds(ReadOnlySpan<byte> pcm16, int sampleRate, int channels)
    {
        var windowBytes = Math.Max(2, sampleRate * channels / 50 * 2);
        double seconds = 0;
        for (var pos = 0; pos < pcm16.Length; pos += windowBytes)
        {
            var window = pcm16.Slice(pos, Math.Min(windowBytes, pcm16.Length - pos));
            if (Rms(window) >= SpeechThreshold)
                seconds += window.Length / 2.0 / channels / sampleRate;
        }
        return seconds;
    }
}

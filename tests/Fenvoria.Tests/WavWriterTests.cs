/*
 * Checks that WavWriter puts a 44-byte RIFF/WAVE header for 16 kHz, mono, 16-bit PCM in front of
 * the given bytes, reading each header field at its fixed offset.
 */
using System.Buffers.Binary;
using System.Text;
using Fenvoria.Realtime;
using Xunit;

namespace Fenvoria.Tests;

public class WavWriterTests
{
    [Fact]
    public void WrapPcm16kMonoLe_WritesA16kMonoPcmHeaderBeforeTheSamples()
    {
        var pcm = new byte[] { 1, 2, 3, 4, 5, 6 };

        var wav = WavWriter.WrapPcm16kMonoLe(pcm);

        Assert.Equal(44 + pcm.Length, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        // The RIFF size counts everything after its own field, so it is the total length minus 8:
        // 36 + 6 = 42 here.
        Assert.Equal(36 + pcm.Length, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(20)));      // PCM
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));      // mono
        Assert.Equal(16_000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24))); // sample rate
        // Byte rate is 16000 samples a second times 2 bytes per mono sample, giving 32000.
        Assert.Equal(32_000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(28))); // byte rate
        Assert.Equal(2, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(32)));      // block align
        Assert.Equal(16, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(34)));     // bits
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(pcm.Length, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        Assert.Equal(pcm, wav[44..]);
    }
}

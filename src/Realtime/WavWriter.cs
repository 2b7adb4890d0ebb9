using System;

namespace Fenvoria.Realtime
{
    /// <summary>
    /// Prepends a 44-byte RIFF/WAVE header to a raw 16 kHz / 16-bit / mono PCM
    /// buffer, producing a byte array laid out as a normal <c>.wav</c> file.
    /// Used by the voice push path.
    /// </summary>
    public static class WavWriter
    {
        private const int SampleRate    = 16_000;
        private const short Channels    = 1;
        private const short BitsPerSample = 16;
        private const int HeaderBytes   = 44;

        /// <summary>
        /// Wrap <paramref name="pcm"/> (little-endian signed 16-bit @ 16 kHz mono)
        /// in a standard RIFF/WAVE container. Always returns a non-null array,
        /// even if <paramref name="pcm"/> is empty (writes a header-only WAV).
        /// </summary>
        public static byte[] WrapPcm16kMonoLe(byte[] pcm)
        {
            if (pcm is null) pcm = Array.Empty<byte>();

            // 16,000 × 1 × 16 / 8 gives 32,000 bytes per second.
            int   byteRate = SampleRate * Channels * BitsPerSample / 8;
            // 1 × 16 / 8 gives 2 bytes per sample frame.
            short blockAlign = (short)(Channels * BitsPerSample / 8);
            int   dataSize = pcm.Length;
            // The RIFF size counts everything after its own 8-byte field: 36 bytes of header plus
            // the data. An empty pcm gives 36.
            int   chunkSize = 36 + dataSize;

            // The whole array is allocated once; the header fills the first 44 bytes and the PCM
            // follows at offset 44.
            byte[] output = new byte[HeaderBytes + dataSize];
            int p = 0;

            // RIFF chunk descriptor
            WriteAscii(output, ref p, "RIFF");
            WriteI32(output, ref p, chunkSize);
            WriteAscii(output, ref p, "WAVE");

            // fmt sub-chunk
            WriteAscii(output, ref p, "fmt ");
            WriteI32(output, ref p, 16);   // sub-chunk size for PCM
            WriteI16(output, ref p, 1);    // audio format = PCM
            WriteI16(output, ref p, Channels);
            WriteI32(output, ref p, SampleRate);
            WriteI32(output, ref p, byteRate);
            WriteI16(output, ref p, blockAlign);
            WriteI16(output, ref p, BitsPerSample);

            // data sub-chunk
            WriteAscii(output, ref p, "data");
            WriteI32(output, ref p, dataSize);

            if (dataSize > 0)
                Array.Copy(pcm, 0, output, p, dataSize);

            return output;
        }

        private static void WriteAscii(byte[] buf, ref int p, string s)
        {
            // Each char is cast straight to a byte, which is correct only for the ASCII chunk tags
            // passed in here.
            for (int i = 0; i < s.Length; i++) buf[p++] = (byte)s[i];
        }
        /// <summary>
        /// RIFF fields are little-endian, so the low byte is written first.
        /// </summary>
        private static void WriteI16(byte[] buf, ref int p, short v)
        {
            buf[p++] = (byte)(v        & 0xFF);
            buf[p++] = (byte)((v >> 8) & 0xFF);
        }
        private static void WriteI32(byte[] buf, ref int p, int v)
        {
            buf[p++] = (byte)( v        & 0xFF);
            buf[p++] = (byte)((v >> 8)  & 0xFF);
            buf[p++] = (byte)((v >> 16) & 0xFF);
            buf[p++] = (byte)((v >> 24) & 0xFF);
        }
    }
}

/*
 * Parses an in-memory PCM WAV into interleaved float samples and cuts random short snippets from
 * them. Decode produces the Pcm that GlitchFragment slices and WaveOutput.Play consumes.
 */
using System;
using System.IO;
using System.Text;

namespace EntertainmentPack;

public static class WaveAudio
{
    /// <summary>
    /// Samples are interleaved, so each frame is Channels consecutive values and the frame count is
    /// Samples.Length / Channels.
    /// </summary>
    public readonly struct Pcm
    {
        public readonly float[] Samples;
        public readonly int Channels, Rate;
        public Pcm(float[] samples, int channels, int rate) { Samples = samples; Channels = channels; Rate = rate; }
    }

    public static Pcm GlitchFragment(Pcm source, Random random)
    {
        int frames = source.Samples.Length / source.Channels;
        if (frames < 1) throw new InvalidDataException("Empty quote fragment");
        // The fragment lasts .08 to .70 seconds, clamped to 1..frames. At 22050 Hz that is 1764 to
        // about 15435 frames.
        int length = Math.Min(frames, Math.Max(1, (int)(source.Rate * (.08 + random.NextDouble() * .62))));
        // Start ranges over 0..frames-length, so whole frames are copied and the copy never runs
        // past the end.
        int start = random.Next(frames - length + 1);
        var fragment = new float[length * source.Channels];
        Array.Copy(source.Samples, start * source.Channels, fragment, 0, fragment.Length);
        return new Pcm(fragment, source.Channels, source.Rate);
    }

    public static Pcm Decode(byte[] bytes)
    {
        if (bytes.Length < 44 || bytes.Length > 4194304) throw new InvalidDataException("Speech WAV size");
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream);
        string Tag() => Encoding.ASCII.GetString(reader.ReadBytes(4));
        // The declared RIFF size plus its 8-byte header must fit in the buffer.
        if (Tag() != "RIFF" || (long)reader.ReadUInt32() + 8 > bytes.Length || Tag() != "WAVE") throw new InvalidDataException("Speech WAV header");
        int format = 0, channels = 0, rate = 0, bits = 0, dataOffset = 0, dataLength = 0;
        while (stream.Position + 8 <= stream.Length)
        {
            string id = Tag();
            uint size = reader.ReadUInt32();
            long next = stream.Position + size;
            if (next > stream.Length) throw new InvalidDataException("Truncated speech WAV");
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("Speech format size");
                // Skips byte rate and block align. Any fmt bytes beyond 16 are passed over by the
                // seek below.
                format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
            }
            if (id == "data") { dataOffset = (int)stream.Position; dataLength = (int)size; }
            // Chunks are padded to even length, so an odd size skips one extra byte. A later data
            // chunk overrides an earlier one.
            stream.Position = next + (size & 1);
        }
        if (format != 1 || channels < 1 || channels > 2 || rate < 8000 || rate > 48000 || (bits != 8 && bits != 16) || dataOffset == 0 || dataLength == 0 || dataLength % (channels * bits / 8) != 0) throw new InvalidDataException("Unsupported speech PCM");
        int count = dataLength / (bits / 8);
        var samples = new float[count];
        stream.Position = dataOffset;
        // 16-bit samples are signed. 8-bit samples are unsigned and centred at 128, so 0 maps to
        // -1 and 255 maps to about .99.
        for (int i = 0; i < count; i++) samples[i] = bits == 16 ? reader.ReadInt16() / 32768f : (reader.ReadByte() - 128) / 128f;
        return new Pcm(samples, channels, rate);
    }
}

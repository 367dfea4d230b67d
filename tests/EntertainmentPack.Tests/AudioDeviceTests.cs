using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using EntertainmentPack;
using Xunit;

public class AudioDeviceTests
{
    // On Linux, Environment.SetEnvironmentVariable changes only .NET's own copy; the C stand-in's getenv reads libc's.
    [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc.so.6")] static extern int unsetenv(string name);
    [DllImport("libc.so.6")] static extern IntPtr getenv(string name);
    static void SetOutDir(string dir) { if (dir == null) unsetenv("WINMM_OUT_DIR"); else setenv("WINMM_OUT_DIR", dir, 1); }

    [Fact]
    public void PlayedSoundsAreWrittenWithTheirSamples()
    {
        // Files stay in a WINMM_OUT_DIR given from outside (to check them with sox); otherwise a temporary folder.
        string given = Marshal.PtrToStringAnsi(getenv("WINMM_OUT_DIR")), dir = given ?? Directory.CreateTempSubdirectory("winmm-").FullName;
        SetOutDir(dir);
        try
        {
            // A stereo tone (two pitches, interleaved) and a shipped clip decoded from its resource.
            var tone = new WaveAudio.Pcm(Enumerable.Range(0, 4410).Select(i => (float)(.9 * Math.Sin(i / 2 * (i % 2 == 0 ? .125 : .19)))).ToArray(), 2, 22050);
            using var resource = new MemoryStream();
            typeof(WaveAudio).Assembly.GetManifestResourceStream("EntertainmentPack.Audio.Success.wav").CopyTo(resource);
            foreach (var pcm in new[] { tone, WaveAudio.Decode(resource.ToArray()) })
            {
                using (var output = new WaveOutput())
                {
                    output.Play(pcm, 1f);
                    // Poll stops (freeing the header) only once the device has set WHDR_DONE.
                    output.Poll();
                    Assert.Equal(IntPtr.Zero, typeof(WaveOutput).GetField("header", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(output));
                }
                // What the device got: the 16-bit samples WaveOutput made, read back as Decode reads them.
                var expected = pcm.Samples.Select(s => (short)Math.Round(Math.Max(-1f, Math.Min(1f, s)) * 32767f) / 32768f).ToArray();
                Assert.Contains(Directory.GetFiles(dir, "sound-*.wav").Select(f => WaveAudio.Decode(File.ReadAllBytes(f))),
                    w => w.Channels == pcm.Channels && w.Rate == pcm.Rate && w.Samples.SequenceEqual(expected));
            }
        }
        finally
        {
            SetOutDir(given);
            if (given == null) Directory.Delete(dir, true);
        }
    }
}

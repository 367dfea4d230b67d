/*
 * Plays one Pcm buffer at a time through the Windows winmm waveOut API. It converts floats to
 * 16-bit PCM held in unmanaged memory, which must outlive playback because the device reads it
 * asynchronously. Play calls Stop to tear down any earlier sound first. Poll calls Stop once the
 * device marks the header done, and Pause toggles between paused and running. The device handle
 * and the header and data blocks are shared state. Stop closes the device before freeing either
 * block.
 */
using System;
using System.Runtime.InteropServices;

namespace EntertainmentPack;

// non-WASAPI Windows playback
internal sealed class WaveOutput : IDisposable
{
    /// <summary>
    /// Pack = 2 gives the 18-byte WAVEFORMATEX layout. Extra stays zero, meaning no extra format
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct Format { internal ushort Tag, Channels; internal uint Rate, BytesPerSecond; internal ushort BlockAlign, Bits, Extra; }
    /// <summary>
    /// Mirrors WAVEHDR. Play sets only Data and Length, and the system updates Flags as playback
    /// progresses.
    /// </summary>
    internal struct Header { internal nint Data; internal uint Length, Recorded; internal nuint User; internal uint Flags, Loops; internal nint Next; internal nuint Reserved; }
    private static class Native
    {
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutOpen(out nint device, uint id, ref Format format, nuint callback, nuint instance, uint flags);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutPrepareHeader(nint device, nint header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutWrite(nint device, nint header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutPause(nint device);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutRestart(nint device);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutReset(nint device);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutUnprepareHeader(nint device, nint header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveOutClose(nint device);
    }

    private static readonly uint headerSize = (uint)Marshal.SizeOf<Header>();
    /// <summary>
    /// The open waveOut handle plus two HGlobal blocks owned by this instance until Stop frees
    /// them.
    /// </summary>
    private nint device, header, data;
    private bool prepared;
    private bool paused;

    private static void Check(uint result, string operation)
    {
        if (result != 0) throw new InvalidOperationException($"{operation} failed (waveOut {result})");
    }

    internal void Play(WaveAudio.Pcm pcm, float volume = .8f)
    {
        Stop();
        var bytes = new byte[pcm.Samples.Length * 2];
        for (int i = 0; i < pcm.Samples.Length; i++)
        {
            // Scales by volume and clamps to [-1,1] before conversion. For example, volume .8 on a
            // 1.0 sample gives 26214, and overdriven samples saturate rather than wrap.
            short v = (short)Math.Round(Math.Max(-1f, Math.Min(1, pcm.Samples[i] * volume)) * 32767f);
            bytes[i*2]=(byte)v; bytes[i*2+1]=(byte)(v>>8);
        }
        var format = new Format { Tag = 1, Channels = (ushort)pcm.Channels, Rate = (uint)pcm.Rate, Bits = 16, BlockAlign = (ushort)(pcm.Channels*2), BytesPerSecond=(uint)(pcm.Rate*pcm.Channels*2) };
        // uint.MaxValue selects the default wave mapper. Flags 0 sets no callback, so completion
        // is only seen by polling.
        Check(Native.waveOutOpen(out var opened, uint.MaxValue, ref format, 0, 0, 0), "Open");
        device = opened;
        try
        {
            data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            header = Marshal.AllocHGlobal((int)headerSize);
            // Unmanaged copies are required because the device keeps reading the header and buffer
            // after Write returns.
            Marshal.StructureToPtr(new Header{Data=data,Length=(uint)bytes.Length}, header, false);
            Check(Native.waveOutPrepareHeader(device, header, headerSize), "Prepare");
            prepared = true;
            Check(Native.waveOutWrite(device, header, headerSize), "Write");
            paused = false;
        }
        catch { Stop(); throw; }
    }

    internal void Pause(bool value)
    {
        Poll();
        // Polls first so a finished sound is released. Pausing with no device, or requesting the
        // current state, does nothing.
        if (device == IntPtr.Zero || paused == value) return;
        Check(value ? Native.waveOutPause(device) : Native.waveOutRestart(device), value ? "Pause" : "Resume");
        paused = value;
    }

    internal void Poll()
    {
        // Bit 1 is the done flag. Once it is set, Stop releases the device and both blocks.
        if (header != IntPtr.Zero && (Marshal.PtrToStructure<Header>(header).Flags & 1) != 0) Stop();
    }

    internal void Stop()
    {
        if (device != IntPtr.Zero)
        {
            // Reset returns the header to the application so that Unprepare and Close can succeed.
            Check(Native.waveOutReset(device), "Reset");
            if (prepared) { Check(Native.waveOutUnprepareHeader(device, header, headerSize), "Unprepare"); prepared=false; }
            Check(Native.waveOutClose(device), "Close");
            device=IntPtr.Zero;
        }
        // Memory is freed only after the device is closed, so the driver never reads released
        // blocks.
        if (header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header=IntPtr.Zero; }
        if (data != IntPtr.Zero) { Marshal.FreeHGlobal(data); data=IntPtr.Zero; }
        paused=false;
    }

    public void Dispose() => Stop();
}

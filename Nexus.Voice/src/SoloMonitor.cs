using System.Runtime.InteropServices;

namespace Nexus.Voice;

/// <summary>
/// The member's own headset path: the solo test plays the held microphone back, and both modes
/// play a radio click when the talk gate opens or closes. Playback goes through GameAudioOutput.
/// </summary>
internal sealed class SoloMonitor: IDisposable {
    /// <summary>WAVEFORMATEX, packed as Windows declares it.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct Format {
        public ushort Tag, Channels;
        public uint Rate, BytesPerSecond;
        public ushort Align, Bits, Size;
    }
    /// <summary>WAVEHDR; Flags bit 16 (WHDR_INQUEUE) is read by GameAudioOutput.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Header {
        public nint Data;
        public uint Length, Recorded;
        public nint User;
        public uint Flags, Loops;
        public nint Next, Reserved;
    }
    private const ulong Voice = 0, Cue = 1;
    // 15 ms decaying tones at 48 kHz: higher on press, lower on release.
    private static readonly short[] Press = Tone(1400), Release = Tone(900);
    private readonly GameAudioOutput output = new();
    private readonly RadioDsp filter = new();
    private bool open;

    private static short[] Tone(double frequency) =>
        Enumerable.Range(0, 720).Select(i => (short) (Math.Sin(2 * Math.PI * frequency * i / 48000) * 9000 * (1 - i / 720.0))).ToArray();

    /// <summary>Runs on Discord's audio thread, so the frame is copied before it is filtered.</summary>
    internal void Capture(ReadOnlySpan<short> pcm, int rate, int channels, VoiceEffect effect) {
        short[] copy = pcm.ToArray();
        lock (filter) filter.Process(copy, rate, channels, effect);
        output.Enqueue(Voice, copy, rate, channels, 0);
    }

    internal void Pump() => output.Pump(true);

    internal void SetGate(bool open) {
        if (open == this.open) return;
        this.open = open;
        output.Enqueue(Cue, open ? Press : Release, 48000, 1, 0);
    }

    /// <summary>GameAudioOutput drops what is queued when playback is not allowed.</summary>
    internal void Flush() => output.Pump(false);

    public void Dispose() => output.Dispose();
}

/*
 * Mixes incoming voice audio from several users into one 48 kHz 16-bit stereo stream and plays it
 * through the Windows waveOut API. SpatialVoiceMixer resamples each packet by linear
 * interpolation, applies a pan gain, and keeps a short per-user queue of pooled arrays. Render
 * drains one stereo frame per user per output frame and soft-limits the sum. GameAudioOutput owns
 * the device and four 10 ms buffers; Enqueue feeds the mixer and each Pump call re-renders and
 * writes the buffers the device has handed back. Mixer state is shared across threads only under
 * its lock.
 */
using System.Collections.Concurrent;
using System.Buffers;

namespace Nexus.Voice;

internal sealed class SpatialVoiceMixer: IDisposable {
    /// <summary>
    /// One queue per user id; packets hold interleaved stereo samples at 48 kHz.
    /// </summary>
    private readonly Dictionary <ulong, Queue < Packet >> voices = new();
    private readonly object gate = new();
    private bool disposed;

    internal void Enqueue(ulong user, ReadOnlySpan<short> source, int rate, int channels, float pan) {
        // Rejects rates outside 8–192 kHz, more than two channels, a length not divisible by the
        // channel count and a non-finite pan.
        if (rate < 8000 || rate > 192000 || channels < 1 || channels > 2 || source.Length % channels != 0 || !float.IsFinite(pan))
            return;
        int sourceFrames = source.Length / channels;
        if (sourceFrames < 1 || sourceFrames > 19_200)
            return;
        // Output length at 48 kHz, e.g. 960 frames at 16 kHz give 960 × 48000 / 16000 = 2880
        // frames.
        int frames = (int)((long)sourceFrames * 48_000 / rate);
        if (frames < 1)
            return;
        // Keeps only the newest 4800 frames (100 ms): 19,200 frames at 48 kHz give skip 14,400 and
        // emit 4,800.
        int skip = Math.Max(0, frames - 4800);
        int emit = frames - skip;
        // Rented arrays may be longer than asked for, so Packet.Count records the real sample
        // count.
        short[] data = ArrayPool<short>.Shared.Rent(emit * 2);
        // Pan only attenuates one side: pan 0.5 gives left 0.5 and right 1, pan −1 gives left 1
        // and right 0.
        float left = 1 - Math.Max(0f, Math.Clamp(pan, -1f, 1f)), right = 1 + Math.Min(0f, Math.Clamp(pan, -1f, 1f));
        for (int i = 0; i < emit; i++) {
            double source48 = (i + skip) * (double) rate / 48_000;
            int a = Math.Min((int) source48, sourceFrames - 1), b = Math.Min(a + 1, sourceFrames - 1);
            double fraction = source48 - a;
            double monoSample = source[a * channels] * (1 - fraction) + source[b * channels] * fraction;
            // Mono input is copied to both channels before the gains are applied.
            double stereoSample = channels == 1 ? monoSample : source[a * channels + 1] * (1 - fraction) + source[b * channels + 1] * fraction;
            data[2 * i] = (short) (monoSample * left);
            data[2 * i + 1] = (short) (stereoSample * right);
        }
        lock (gate) {
            // Checked under the lock so a packet built during Dispose is returned to the pool
            // rather than queued.
            if (disposed) {
                ArrayPool<short>.Shared.Return(data, true);
                return;
            }

            if (!voices.TryGetValue(user, out Queue<Packet>? queue)) {
                // A new user beyond VoiceRoutingSnapshot.MaximumPeers queues is dropped; existing
                // users still queue.
                if (voices.Count >= VoiceRoutingSnapshot.MaximumPeers) {
                    ArrayPool<short>.Shared.Return(data, true);
                    return;
                }

                queue = new();
                voices.Add(user, queue);
            }

            while (queue.Count > 0 && (queue.Count >= 4 || queue.Sum(p => p.Count - p.Offset) + emit * 2 > 9600)) Release(queue.Dequeue());
            queue.Enqueue(new Packet(data, emit * 2));
        }
    }
    /// <summary>
    /// Fills the whole span; a user whose queue runs dry adds silence for the rest of the call,
    /// with no padding or stretching.
    /// </summary>
    internal void Render(Span<short> output) {
        if (output.Length % 2 != 0)
            throw new ArgumentException("Stereo output required");
        lock (gate) {
            if (disposed) {
                output.Clear();
                return;
            }

            for (int i = 0; i < output.Length; i += 2) {
                int left = 0, right = 0;
                foreach (Queue<Packet> queue in voices.Values) {
                    if (queue.Count == 0) continue;
                    Packet packet = queue.Peek();
                    // Offset advances by two per frame, so each packet is read as interleaved
                    // left/right pairs.
                    left += packet.Data[packet.Offset++];
                    right += packet.Data[packet.Offset++];
                    if (packet.Offset >= packet.Count) Release(queue.Dequeue());
                }
                output[i] = Limit(left);
                output[i + 1] = Limit(right);
            }
            // Users with empty queues are removed after rendering, freeing their slot under the
            // peer limit.
            foreach (ulong id in voices.Where(p => p.Value.Count == 0).Select(p => p.Key).ToArray()) voices.Remove(id);
        }
    }
    private static short Limit(int value) {
        int sign = Math.Sign(value);
        double magnitude = Math.Abs(value);
        // Linear up to 30000, then compressed toward 32767: a sum of 40000 becomes about 30000 +
        // 2767 × (1 − e^−3.61) ≈ 32692.
        if (magnitude > 30000) magnitude = 30000 + 2767 * (1 - Math.Exp(-(magnitude - 30000) / 2767));
        return (short) (sign * Math.Min(32767, magnitude));
    }
    private sealed class Packet {
        internal short[] Data;
        internal int Count, Offset;
        public Packet(short[] data, int count) { Data = data; Count = count; }
    }
    /// <summary>
    /// Arrays are cleared on return so old voice samples do not linger in the shared pool.
    /// </summary>
    private static void Release(Packet packet) => ArrayPool<short>.Shared.Return(packet.Data, true);
    internal void Clear() {
        lock (gate) {
            foreach (Queue<Packet> queue in voices.Values) while (queue.Count > 0) Release(queue.Dequeue());
            voices.Clear();
        }
    }
    public void Dispose() {
        lock (gate) {
            // Clear takes the same lock again, which Monitor allows on the owning thread.
            disposed = true;
            Clear();
        }
    }
}
internal sealed class GameAudioOutput: IDisposable {
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveOutOpen(out nint device, uint id, ref SoloMonitor.Format format, nint callback, nint instance, uint flags);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(nint device, nint header, uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveOutWrite(nint device, nint header, uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveOutReset(nint device);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(nint device, nint header, uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveOutClose(nint device);
    private nint device;
    private readonly SpatialVoiceMixer mixer = new();
    private readonly List<(nint Header, nint Data)> buffers = [];
    /// <summary>
    /// 960 samples are 480 stereo frames, 10 ms at 48 kHz, filling exactly one 1920-byte device
    /// buffer.
    /// </summary>
    private readonly short[] rendered = new short[960];
    private volatile bool disposed;
    private bool playing;
    internal GameAudioOutput() {
        SoloMonitor.Format format = new() { Tag = 1, Channels = 2, Rate = 48000, BytesPerSecond = 48000 * 4, Align = 4, Bits = 16 };
        // Opens device id 0xffffffff with no callback, so finished buffers are found only by
        // reading header flags in Pump.
        if (waveOutOpen(out device, 0xffff_ffff, ref format, 0, 0, 0) != 0)
            throw new InvalidOperationException(@"La sortie audio Windows par défaut est indisponible. Branchez votre casque avant de démarrer la radio RP.");
        try {
            for (int i = 0; i < 4; i++) {
                int headerLength = System.Runtime.InteropServices.Marshal.SizeOf<SoloMonitor.Header>();
                nint data = System.Runtime.InteropServices.Marshal.AllocHGlobal(1920), header = System.Runtime.InteropServices.Marshal.AllocHGlobal(headerLength);
                System.Runtime.InteropServices.Marshal.StructureToPtr(new SoloMonitor.Header { Data = data, Length = 1920 }, header, false);
                // On failure this buffer frees its own memory, and the catch below releases
                // earlier buffers and the device.
                if (waveOutPrepareHeader(device, header, (uint) headerLength) != 0) {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(header);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(data);
                    throw new System.IO.IOException("La sortie audio radio ne peut pas être préparée.");
                }
                buffers.Add((header, data));
            }
        }
        catch {
            Dispose();
            throw;
        }
    }
    internal void Enqueue(ulong user, ReadOnlySpan<short> samples, int rate, int channels, float pan) {
        if (!disposed) mixer.Enqueue(user, samples, rate, channels, pan);
    }
    internal void Pump(bool allowed) {
        if (disposed)
            return;
        // Resetting the device returns queued buffers, and clearing the mixer keeps stale speech
        // from playing once audio is allowed again.
        if (!allowed) {
            if (playing)
                waveOutReset(device);
            mixer.Clear();
            playing = false;
            return;
        }
        playing = true;
        int headerLength = System.Runtime.InteropServices.Marshal.SizeOf<SoloMonitor.Header>();
        // Each call tops up at most four buffers, so no more than 40 ms is queued and Pump must
        // run at least that often to avoid gaps.
        foreach ((nint header, nint data) in buffers) {
            SoloMonitor.Header h = System.Runtime.InteropServices.Marshal.PtrToStructure<SoloMonitor.Header>(header);
            // Only headers without flag value 16 are rendered and rewritten; the rest stay with
            // the device.
            if ((h.Flags & 16) == 0) {
                mixer.Render(rendered);
                System.Runtime.InteropServices.Marshal.Copy(rendered, 0, data, rendered.Length);
                Array.Clear(rendered);
                if (waveOutWrite(device, header, (uint) headerLength) != 0)
                    throw new System.IO.IOException("La sortie audio radio a été déconnectée. Rebranchez le casque puis relancez la radio RP.");
            }
        }
    }
    public unsafe void Dispose() {
        if (disposed)
            return;
        disposed = true;
        // Reset comes before unpreparing so the device gives back every buffer; device is 0 when
        // waveOutOpen failed.
        if (device != 0)
            waveOutReset(device);
        mixer.Dispose();
        Array.Clear(rendered);
        int headerLength = System.Runtime.InteropServices.Marshal.SizeOf<SoloMonitor.Header>();
        foreach ((nint header, nint data) in buffers) {
            waveOutUnprepareHeader(device, header, (uint) headerLength);
            // Buffer memory is zeroed before it is freed.
            new Span<byte>((void*) data, 1920).Clear();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(header);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(data);
        }
        buffers.Clear();
        if (device != 0)
            waveOutClose(device);
        device = 0;
    }
}

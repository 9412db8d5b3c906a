/*
 * Converts 16-bit PCM samples to float and, for the Radio effect, runs each channel through a
 * first-order high-pass near 300 Hz and a low-pass near 3400 Hz, boosts by 1.5 and clips to ±0.8.
 * Every sample is then scaled by a gain clamped to 0..1. Filter state is kept per channel across
 * calls and cleared when the sample rate changes.
 */
namespace Nexus.Voice;

/// <summary>Filtre PCM radio avec état conservé entre paquets et canaux intercalés.</summary>
public sealed class RadioDsp
{
    private readonly float[] previousInput = new float[2];
    private readonly float[] highPass = new float[2];
    private readonly float[] lowPass = new float[2];
    private int previousRate;
    private float highCoefficient, lowCoefficient;

    /// <summary>Applique le filtre si l’effet radio est actif, puis le gain.</summary>
    public void Process(Span<short> samples, int sampleRate, int channels, VoiceEffect effect, float gain = 1)
    {
        // Invalid rate, channel count or non-finite gain silences the buffer instead of throwing.
        if (sampleRate is < 8000 or > 192000 || channels is < 1 or > 2 || !float.IsFinite(gain))
        {
            samples.Clear();
            return;
        }
        gain = Math.Clamp(gain, 0, 1);
        if (sampleRate != previousRate)
        {
            Array.Clear(previousInput); Array.Clear(highPass); Array.Clear(lowPass);
            previousRate = sampleRate;
            var step = 1f / sampleRate;
            const float high = 1 / (2 * MathF.PI * 300), low = 1 / (2 * MathF.PI * 3400);
            highCoefficient = high / (high + step);
            lowCoefficient = step / (low + step);
        }
        for (var index = 0; index < samples.Length; index++)
        {
            var full = samples[index] / 32768f;
            if (effect == VoiceEffect.Radio)
            {
                // Samples are interleaved: with two channels, even indexes use state slot 0 and
                // odd indexes slot 1.
                var channel = index % channels;
                var high = highCoefficient * (highPass[channel] + full - previousInput[channel]);
                previousInput[channel] = full; highPass[channel] = high;
                lowPass[channel] += lowCoefficient * (high - lowPass[channel]);
                full = Math.Clamp(lowPass[channel] * 1.5f, -0.8f, 0.8f);
            }
            // Example without Radio at gain 1: 16384 becomes 0.5, then 0.5 × 32768 = 16384.
            samples[index] = (short)Math.Clamp((int)(full * gain * 32768), short.MinValue, short.MaxValue);
        }
    }
}

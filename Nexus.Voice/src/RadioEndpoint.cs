using System.Globalization;

namespace Nexus.Voice;

/// <summary>
/// One radio of a player as the server authorises it. Stereo values are 0 both ears, 1 left and
/// 2 right; Volume becomes the route's gain and Range is in metres.
/// </summary>
public sealed record RadioEndpoint(
    bool Enabled, string Frequency, string TransmitFrequency, string AdditionalFrequency,
    int Stereo, int AdditionalStereo, float Volume, double Range, string Encryption)
{
    /// <summary>
    /// Frequencies follow the game frame's rule, GameVoiceFrame.IsFrequency. An enabled radio needs
    /// a frequency.
    /// </summary>
    public bool Valid() =>
        GameVoiceFrame.IsFrequency(Frequency) && GameVoiceFrame.IsFrequency(TransmitFrequency) && GameVoiceFrame.IsFrequency(AdditionalFrequency) &&
        (!Enabled || Frequency != "") && Stereo is >= 0 and <= 2 && AdditionalStereo is >= 0 and <= 2 &&
        float.IsFinite(Volume) && Volume is >= 0 and <= 1 && double.IsFinite(Range) && Range >= 0 && Encryption is not null;

    /// <summary>One spelling per frequency, so "87.5" and "87.50" match.</summary>
    public static string Normalize(string frequency) =>
        GameVoiceFrame.TryParseNumber(frequency, out double number) ? number.ToString(CultureInfo.InvariantCulture) : frequency;

    public string NormalizedFrequency() => Normalize(Frequency);
}

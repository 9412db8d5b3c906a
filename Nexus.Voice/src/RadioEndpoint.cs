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
    /// Frequencies follow GameVoiceFrame's rule: empty, or a number from 1 to 1000 in at most 12
    /// characters. An enabled radio needs a frequency.
    /// </summary>
    public bool Valid() =>
        Channel(Frequency) && Channel(TransmitFrequency) && Channel(AdditionalFrequency) &&
        (!Enabled || Frequency != "") && Stereo is >= 0 and <= 2 && AdditionalStereo is >= 0 and <= 2 &&
        float.IsFinite(Volume) && Volume is >= 0 and <= 1 && double.IsFinite(Range) && Range >= 0 && Encryption is not null;

    private static bool Channel(string value) =>
        value == "" || value is { Length: <= 12 } && GameVoiceFrame.TryParseNumber(value, out double number) && number >= 1 && number <= 1000;

    /// <summary>One spelling per frequency, so "87.5" and "87.50" match.</summary>
    public static string Normalize(string frequency) =>
        GameVoiceFrame.TryParseNumber(frequency, out double number) ? number.ToString(CultureInfo.InvariantCulture) : frequency;

    public string NormalizedFrequency() => Normalize(Frequency);
}

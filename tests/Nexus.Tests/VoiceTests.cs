/*
 * Checks the voice code without any network: routing from one talker to the listener, parsing of
 * tab-separated game frames, guild id validation, the radio filter and the mixer. The helpers
 * build peers and radios with defaults, so each case changes only the fields it tests. Routes come
 * from a snapshot built with a two-second span and a time argument of 1000, then queried at 1500.
 */
using Nexus.Voice;
using Xunit;

namespace Nexus.Tests;

public sealed class VoiceTests
{
    private const string Session = "0123456789abcdef0123456789abcdef";
    private const string ListenerSteam = "76561190000000001", TalkerSteam = "76561190000000002";

    /// <summary>
    /// By default the radio is enabled at full volume with stereo 0, the "nexus" encryption and a
    /// range of 5000.
    /// </summary>
    internal static RadioEndpoint Radio(string frequency, float volume = 1, int stereo = 0, string encryption = "nexus", string transmit = "", string additional = "", int additionalStereo = 0, double range = 5000)
        => new(true, frequency, transmit, additional, stereo, additionalStereo, volume, range, encryption);

    /// <summary>
    /// Each peer is on the same world at height 0, with its flags fixed to true and its short and
    /// long radios defaulting to frequencies 30 and 60.
    /// </summary>
    internal static VoicePeer Peer(ulong discord, string steam, double x = 0, double y = 0, double heading = 0, bool direct = false, bool sw = false, bool lr = false, RadioEndpoint? shortRadio = null, RadioEndpoint? longRadio = null)
        => new(discord, steam, "Altis", x, y, 0, heading, true, true, true, direct, sw, lr, 10, shortRadio ?? Radio("30"), longRadio ?? Radio("60"));

    /// <summary>
    /// The snapshot is built for the listener named by ListenerSteam, and the route is asked for
    /// the talker's DiscordId.
    /// </summary>
    private static VoiceRoute Route(VoicePeer listener, VoicePeer talker)
        => VoiceRoutingSnapshot.FromAuthorizedRoster(Session, ListenerSteam, [listener, talker], TimeSpan.FromSeconds(2), 1000).Route(talker.DiscordId, 1500);

    [Fact]
    public void ARadioIsHeardOnlyOnItsFrequencyEncryptionAndRange()
    {
        var listener = Peer(1, ListenerSteam, shortRadio: Radio("87.5", 0.6f, stereo: 1));
        // 87.50 and 87.5 count as one frequency. The listener's stereo 1 becomes pan -1, and its
        // volume 0.6 becomes the gain.
        Assert.Equal(new VoiceRoute(true, VoiceEffect.Radio, 0.6f, -1), Route(listener, Peer(2, TalkerSteam, 100, sw: true, shortRadio: Radio("87.50"))));
        Assert.False(Route(listener, Peer(2, TalkerSteam, 100, sw: true, shortRadio: Radio("88"))).Audible);
        Assert.False(Route(listener, Peer(2, TalkerSteam, 100, sw: true, shortRadio: Radio("87.5", encryption: "ennemi"))).Audible);
        // At x = 6000 the talker is beyond the radio's range of 5000.
        Assert.False(Route(listener, Peer(2, TalkerSteam, 6000, sw: true, shortRadio: Radio("87.5"))).Audible);
        // The key must be pressed: a matching radio at rest is not heard.
        Assert.False(Route(listener, Peer(2, TalkerSteam, 100, shortRadio: Radio("87.5"))).Audible);
    }

    [Fact]
    public void TheAdditionalChannelTheTransmitFrequencyAndTheLouderRadioAreHonoured()
    {
        var additional = Peer(1, ListenerSteam, shortRadio: Radio("50", 0.5f, additional: "87.5", additionalStereo: 2));
        // The talker is heard on the listener's additional channel, whose stereo 2 gives pan 1,
        // while the radio's volume still sets the gain.
        Assert.Equal(new VoiceRoute(true, VoiceEffect.Radio, 0.5f, 1), Route(additional, Peer(2, TalkerSteam, sw: true, shortRadio: Radio("87.5"))));
        // A talker tuned to 30 but transmitting on 87.5 reaches a listener tuned to 87.5.
        Assert.Equal(new VoiceRoute(true, VoiceEffect.Radio, 0.5f, 0), Route(Peer(1, ListenerSteam, shortRadio: Radio("87.5", 0.5f)), Peer(2, TalkerSteam, sw: true, shortRadio: Radio("30", transmit: "87.5"))));
        var both = Peer(1, ListenerSteam, shortRadio: Radio("87.5", 0.3f), longRadio: Radio("87.5", 0.8f));
        // When both of the listener's radios hear the talker, the louder radio's volume, 0.8,
        // wins.
        Assert.Equal(0.8f, Route(both, Peer(2, TalkerSteam, lr: true, longRadio: Radio("87.5"))).Gain);
    }

    [Fact]
    public void ProximityNeedsATalkKeyFallsWithDistanceAndPansByBearing()
    {
        // At distance 5 with no direct key held, nothing is heard.
        Assert.False(Route(Peer(1, ListenerSteam), Peer(2, TalkerSteam, 5)).Audible);
        // With the key held, distance 5 gives gain 0.25 and pan 1 to a listener at heading 0.
        Assert.Equal(new VoiceRoute(true, VoiceEffect.Natural, 0.25f, 1), Route(Peer(1, ListenerSteam), Peer(2, TalkerSteam, 5, direct: true)));
        // At heading 90 the same talker pans to 0, within three decimals.
        var facing = Route(Peer(1, ListenerSteam, heading: 90), Peer(2, TalkerSteam, 5, direct: true));
        Assert.Equal(0, facing.Pan, 3);
        Assert.False(Route(Peer(1, ListenerSteam), Peer(2, TalkerSteam, 10, direct: true)).Audible);
    }

    [Fact]
    public void ARosterWithAnInvalidRadioIsRefused()
    {
        // Stereo 3 is not an accepted value, and one bad radio makes the whole roster fail to
        // build.
        var bad = Peer(2, TalkerSteam, shortRadio: Radio("87.5", stereo: 3));
        Assert.Throws<InvalidDataException>(() => VoiceRoutingSnapshot.FromAuthorizedRoster(Session, ListenerSteam, [Peer(1, ListenerSteam), bad], TimeSpan.FromSeconds(2), 1000));
        var noFrequency = Peer(2, TalkerSteam, longRadio: Radio(""));
        Assert.Throws<InvalidDataException>(() => VoiceRoutingSnapshot.FromAuthorizedRoster(Session, ListenerSteam, [Peer(1, ListenerSteam), noFrequency], TimeSpan.FromSeconds(2), 1000));
    }

    [Fact]
    public void MayTransmitNeedsTheKeyHeldInBothTheFrameAndTheServerState()
    {
        static VoiceRoutingSnapshot Snapshot(bool direct) => VoiceRoutingSnapshot.FromAuthorizedRoster(Session, ListenerSteam, [Peer(1, ListenerSteam, direct: direct)], TimeSpan.FromSeconds(2), 1000);
        // The frame's fields are tab separated, and its last field is the direct-key flag.
        static GameVoiceFrame Frame(string direct) => GameVoiceFrame.Parse($"FRAME\t{ListenerSteam}\tAltis\t1\t1\t0\t0\t30\t60\t0\t0\t0\t0\t1\t10\t{direct}")!;
        Assert.True(Snapshot(true).MayTransmit(Frame("1"), 1500));
        Assert.False(Snapshot(false).MayTransmit(Frame("1"), 1500));
        Assert.False(Snapshot(true).MayTransmit(Frame("0"), 1500));
        // The same snapshot that allowed transmitting at 1500 refuses at 3000.
        Assert.False(Snapshot(true).MayTransmit(Frame("1"), 3000));
    }

    [Fact]
    public void GameFramesParseOnlyWhenEveryFieldPasses()
    {
        // One field is left empty, which parsing accepts. The optional trailing direct flag is
        // absent and reads as false.
        const string good = "FRAME\t76561190000000001\tAltis\t1\t1\t1\t0\t87.5\t\t100\t-200\t5\t359\t0.5\t20";
        var frame = GameVoiceFrame.Parse(good)!;
        Assert.Equal(("Altis", true, "87.5", 359.0, false), (frame.World, frame.SwPressed, frame.SwFrequency, frame.Heading, frame.DirectPressed));
        Assert.True(GameVoiceFrame.Parse(good + "\t1")!.DirectPressed);
        // Each variant breaks one thing: the identifier, an emptied frequency, heading 361, 1.5 in
        // place of 0.5, frequency 1001, a trailing newline, and a direct flag of 2. Each one must
        // give null rather than throw.
        Assert.All(new[]
        {
            good.Replace("76561190000000001", "76561180000000001"),
            good.Replace("\t87.5\t", "\t\t"),
            good.Replace("\t359\t", "\t361\t"),
            good.Replace("\t0.5\t", "\t1.5\t"),
            good.Replace("\t87.5\t", "\t1001\t"),
            good + "\t1\n",
            good + "\t2",
        }, bad => Assert.Null(GameVoiceFrame.Parse(bad)));
    }

    [Fact]
    public void GuildIdsAreSeventeenToTwentyDigitsWithinUlong()
    {
        // Seventeen digits is the shortest accepted id and ulong.MaxValue the largest; Validate
        // returns both parsed.
        Assert.Equal((12345678901234567UL, ulong.MaxValue), new GuildVoiceTarget("12345678901234567", "18446744073709551615").Validate());
        // Refused: a leading zero, a letter, one more than ulong.MaxValue, and only sixteen
        // digits.
        foreach (var bad in new[] { "01234567890123456", "1234567890123456a", "18446744073709551616", "1234567890123456" })
            Assert.Throws<InvalidDataException>(() => new GuildVoiceTarget(bad, "12345678901234567").Validate());
    }

    [Fact]
    public void TheRadioFilterCutsLowFrequenciesAndAnUnsupportedRateIsSilence()
    {
        static double Energy(double hertz)
        {
            // 4800 samples is 0.1 s at 48 kHz. Only the second half is summed, so the filter's
            // settling at the start doesn't count.
            var samples = Enumerable.Range(0, 4800).Select(i => (short)(Math.Sin(2 * Math.PI * hertz * i / 48000) * 10000)).ToArray();
            new RadioDsp().Process(samples, 48000, 1, VoiceEffect.Radio);
            return samples.Skip(2400).Sum(s => (double)s * s);
        }
        // A 50 Hz tone must keep less than a tenth of the energy of a 1000 Hz tone.
        Assert.True(Energy(50) < Energy(1000) / 10);

        short[] loud = [1000, -1000, 1000, -1000];
        // A rate of 4000 is not supported, so the buffer comes back as zeros even with the Natural
        // effect.
        new RadioDsp().Process(loud, 4000, 1, VoiceEffect.Natural);
        Assert.All(loud, sample => Assert.Equal(0, sample));
    }

    [Fact]
    public void TheMixerResamplesToStereo48kKeeps25UsersAndNeverWraps()
    {
        using var mixer = new SpatialVoiceMixer();
        // 160 mono samples at 16 kHz last 10 ms. At 48 kHz stereo that is 480 frames, or 960
        // shorts, each equal to the input at pan 0.
        mixer.Enqueue(1, Enumerable.Repeat((short)1000, 160).ToArray(), 16000, 1, 0);
        var output = new short[960];
        mixer.Render(output);
        Assert.All(output, sample => Assert.Equal(1000, sample));

        // 26 users each add 1000, but only 25 are mixed, so the first sample is 25000 rather than
        // 26000.
        for (ulong user = 1; user <= 26; user++) mixer.Enqueue(user, [1000, 1000], 48000, 1, 0);
        mixer.Render(output.AsSpan(0, 2));
        Assert.Equal(25000, output[0]);

        mixer.Clear();
        // Two samples of 30000 sum past short.MaxValue, so the result must saturate high instead
        // of wrapping to a negative value.
        mixer.Enqueue(1, [30000, 30000], 48000, 1, 0);
        mixer.Enqueue(2, [30000, 30000], 48000, 1, 0);
        mixer.Render(output.AsSpan(0, 2));
        Assert.InRange(output[0], (short)30000, short.MaxValue);
    }
}

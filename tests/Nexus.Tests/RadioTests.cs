using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Nexus.Launcher;
using Nexus.Voice;
using Xunit;

namespace Nexus.Tests;

/// <summary>
/// Drives DiscordVoiceClient as VoiceWindow does: from one thread with a synchronisation context,
/// Pump called on every tick, over the Discord SDK and waveOut stand-ins.
/// </summary>
[Collection("stand-in")]
public sealed class RadioTests(StandIn standIn) : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("nexus-radio-").FullName;
    /// <summary>
    /// Every client here is pumped by the tick loop and disposed after the test.
    /// </summary>
    private readonly List<DiscordVoiceClient> clients = [];
    /// <summary>
    /// A client with no entry is fed a null frame.
    /// </summary>
    private readonly Dictionary<DiscordVoiceClient, GameVoiceFrame?> frames = [];
    /// <summary>
    /// Per-client routing refresh, run by the tick loop.
    /// </summary>
    private readonly Dictionary<DiscordVoiceClient, Func<Task>> refreshes = [];

    public void Dispose() => Directory.Delete(folder, true);

    // The stand-ins read their files' names from the native environment, which .NET's own copy
    // does not reach.
    [DllImport("libc", EntryPoint = "setenv")] private static extern int SetNative(string name, string value, int overwrite);

    /// <summary>
    /// Posted callbacks run in order on one background thread that has this context set, so the
    /// awaits in a test resume on that thread.
    /// </summary>
    private sealed class Ui : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> work = [];
        public Ui() => new Thread(() => { SetSynchronizationContext(this); foreach (var (callback, state) in work.GetConsumingEnumerable()) callback(state); }) { IsBackground = true }.Start();
        public override void Post(SendOrPostCallback callback, object? state) => work.Add((callback, state));
    }

    private Task OnUi(Func<Task> test)
    {
        // Carries the test's outcome from the context's thread back to xUnit.
        var done = new TaskCompletionSource();
        new Ui().Post(async _ =>
        {
            var ticking = true;
            async Task Tick()
            {
                // Each round pumps every client and then waits 10 ms. Every 25th round, starting
                // with round 0, also runs the refreshes, roughly every 250 ms plus the time the
                // pumps take.
                for (var tick = 0; ticking; tick++)
                {
                    foreach (var client in clients)
                    {
                        client.Pump();
                        if (client.GameRadioMode) client.UpdateGameFrame(frames.GetValueOrDefault(client));
                        if (tick % 25 == 0 && refreshes.TryGetValue(client, out var refresh)) await refresh();
                    }
                    await Task.Delay(10);
                }
            }
            // Started without waiting for it, so ticks keep running between the test's awaits.
            var ticks = Tick();
            try { await test(); done.SetResult(); }
            catch (Exception error) { done.SetException(error); }
            finally { ticking = false; await ticks; foreach (var client in clients) client.Dispose(); }
        }, null);
        // A hung test fails after one minute instead of blocking the run.
        return done.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    private async Task<DiscordVoiceClient> SignedInAsync()
    {
        var client = new DiscordVoiceClient();
        // Registered before sign-in, so the tick loop already pumps it while AuthenticateAsync
        // waits.
        clients.Add(client);
        await client.AuthenticateAsync(default);
        return client;
    }

    /// <summary>
    /// Fixed waits that give the tick loop time to run.
    /// </summary>
    private static async Task Settle(int milliseconds = 300) => await Task.Delay(milliseconds);

    private static short[] Samples(string file, long from = 0)
    {
        var bytes = File.Exists(file) ? File.ReadAllBytes(file) : [];
        // Bytes are read as native 16-bit samples from a byte offset that is clamped to the file
        // length, and an odd final byte is dropped: a 10-byte file read from offset 4 gives 3
        // samples, and a missing file gives none.
        return [.. MemoryMarshal.Cast<byte, short>(bytes.AsSpan((int)Math.Min(from, bytes.Length)))];
    }

    /// <summary>
    /// Lengths are used as marks, so that later reads look only at what was written after them.
    /// </summary>
    private static long Length(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;

    [Fact]
    public Task DiscordSignInMakesTheClientReadyAndHandsOnItsAccessToken() => OnUi(async () =>
    {
        var client = await SignedInAsync();
        Assert.True(client.IsReady);
        string? handed = null;
        await client.BindGameIdentityAsync((token, _) => { handed = token; return Task.CompletedTask; }, default);
        Assert.StartsWith("discord-stub-access.", handed);
    });

    [Fact]
    public Task APrivateTestCallCarriesTheTalkersVoiceOnlyWhileTheKeyIsHeld() => OnUi(async () =>
    {
        var played = Path.Combine(folder, "played.pcm");
        SetNative("NEXUS_DISCORD_PLAYBACK", played, 1);
        var talker = await SignedInAsync();
        var listener = await SignedInAsync();
        // A malformed code is refused before any call is joined.
        await Assert.ThrowsAsync<InvalidOperationException>(() => talker.JoinPrivateTestAsync("pas-un-code", default));

        var code = DiscordVoiceClient.CreatePrivateInvite();
        await talker.JoinPrivateTestAsync(code, default);
        // The upper-cased code joins the same call, so codes match regardless of case.
        await listener.JoinPrivateTestAsync(code.ToUpperInvariant(), default);
        await Settle();
        Assert.Equal((2, 2), (talker.Participants, listener.Participants));
        Assert.True(talker.IsVoiceConnected);
        // Before the key is pressed nothing audible has played; this also holds if the file does
        // not exist yet.
        Assert.DoesNotContain(Samples(played), sample => sample != 0);

        talker.SetTalking(true);
        await Settle();
        Assert.Contains(Samples(played), sample => sample != 0);
        talker.SetTalking(false);
        await Settle(50);
        // This length is taken 50 ms after release; the 300 ms that follow must add no bytes at
        // all.
        var released = Length(played);
        await Settle();
        Assert.Equal(released, Length(played));

        talker.StopCall();
        Assert.False(talker.IsVoiceConnected);
        Assert.Equal(0, talker.Participants);
    });

    [Fact]
    public Task GuildVoiceJoinsAKnownChannelAndLeavesIt() => OnUi(async () =>
    {
        var guilds = Path.Combine(folder, "guilds.txt");
        // Each line gives a guild id, a channel id and the channel's name.
        File.WriteAllText(guilds, "123456789012345678 234567890123456789 Radio NEXUS\n");
        SetNative("NEXUS_DISCORD_GUILDS", guilds, 1);
        var client = await SignedInAsync();
        var reported = new List<ulong>();
        client.GuildChannelChanged += reported.Add;

        Assert.Equal("Radio NEXUS", await client.JoinGuildVoiceAsync(new GuildVoiceTarget("123456789012345678", "234567890123456789"), default));
        await Settle(50);
        await client.LeaveGuildVoiceAsync(default);
        await Settle(50);
        // The event reports the joined channel's id and then 0 on leaving.
        Assert.Equal([234567890123456789UL, 0UL], reported);

        // A channel id that is not listed for the guild is refused.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => client.JoinGuildVoiceAsync(new GuildVoiceTarget("123456789012345678", "345678901234567890"), default));
        Assert.StartsWith("Salon vocal introuvable dans ce serveur Discord", unknown.Message);
    });

    [Fact]
    public Task TheInGameRadioCarriesTheTalkerOnAMatchingFrequencyWhileTheKeyIsHeld() => OnUi(async () =>
    {
        var headset = Path.Combine(folder, "jean-headset.pcm");
        async Task<DiscordVoiceClient> JoinAsync(string username, string output)
        {
            var api = new ApiClient();
            // Each player signs in to the service and hands the Discord token through
            // BindVoiceAsync. The voice session it then starts provides the secret for the game
            // radio.
            api.SetToken((await api.LoginAsync(username, "nexus-essai", default)).Token);
            var voice = await SignedInAsync();
            await voice.BindGameIdentityAsync(api.BindVoiceAsync, default);
            var session = await api.StartVoiceSessionAsync(default);
            // Set just before joining, so each client writes to its own headset file.
            SetNative("NEXUS_WAVEOUT_FILE", output, 1);
            await voice.JoinGameRadioAsync(session.Secret, default);
            // RefreshGameRouting's arithmetic: the server's lifetime less the time the reply took.
            refreshes[voice] = async () =>
            {
                var started = Environment.TickCount64;
                var state = await api.VoiceStateAsync(default);
                var local = Environment.TickCount64;
                // With the service's 2000 ms and a reply that took 30 ms, the routing stays valid
                // for 1970 ms from the local tick taken after the reply.
                voice.UpdateAuthorizedGameRouting(VoiceRoutingSnapshot.FromAuthorizedRoster(state.SessionId, state.ListenerSteamId, state.Peers, TimeSpan.FromMilliseconds(state.ExpiresInMilliseconds - (local - started)), local));
            };
            // The first refresh runs before the client is returned, so routing exists before any
            // frame is fed.
            await refreshes[voice]();
            return voice;
        }
        var listener = await JoinAsync("jean", headset);
        var talker = await JoinAsync("marie", Path.Combine(folder, "marie-headset.pcm"));
        frames[listener] = GameVoiceFrame.Parse("FRAME\t76561190000000001\tAltis\t1\t1\t0\t0\t87.5\t45\t0\t0\t0\t0\t1\t20");
        var pressed = GameVoiceFrame.Parse("FRAME\t76561190000000002\tAltis\t1\t1\t1\t0\t87.5\t45\t300\t0\t0\t0\t1\t20");
        frames[talker] = pressed;
        await Settle(500);
        Assert.Equal(2, listener.Participants);
        var heard = Samples(headset);
        // The listener's short radio is on the left ear (stereo 1).
        Assert.Contains(heard.Where((_, index) => index % 2 == 0), sample => sample != 0);
        Assert.DoesNotContain(heard.Where((_, index) => index % 2 == 1), sample => sample != 0);

        // Only the press is released; the rest of the frame is unchanged.
        frames[talker] = pressed! with { SwPressed = false };
        await Settle(100);
        var released = Length(headset);
        await Settle();
        // Everything written after the 100 ms mark must be silent.
        Assert.DoesNotContain(Samples(headset, released), sample => sample != 0);

        var states = Path.Combine(standIn.Data, "states.json");
        var original = File.ReadAllText(states);
        var changed = JsonNode.Parse(original)!;
        changed["players"]![1]!["shortRadio"]!["frequency"] = "88";
        File.WriteAllText(states, changed.ToJsonString());
        try
        {
            frames[talker] = pressed;
            // 600 ms covers at least two refresh rounds.
            await Settle(600);
            var moved = Length(headset);
            await Settle();
            Assert.DoesNotContain(Samples(headset, moved), sample => sample != 0);
        }
        finally { File.WriteAllText(states, original); }
    });

    [Fact]
    public Task TheSoloTestPlaysTheOwnVoiceOnlyWhileTalkingWithClicksAndEndsForASecondParticipant() => OnUi(async () =>
    {
        var headset = Path.Combine(folder, "solo-headset.pcm");
        var member = await SignedInAsync();
        var code = DiscordVoiceClient.CreatePrivateInvite();
        await member.JoinPrivateTestAsync(code, default);
        await Settle(50);
        SetNative("NEXUS_WAVEOUT_FILE", headset, 1);
        // Enabled after joining alone, with its output file already set.
        member.EnableSoloMonitoring();
        await Settle();
        // Turning monitoring on plays nothing by itself.
        Assert.DoesNotContain(Samples(headset), sample => sample != 0);

        member.SetTalking(true);
        await Settle();
        var talking = Length(headset);
        Assert.Contains(Samples(headset), sample => sample != 0);
        member.SetTalking(false);
        await Settle(100);
        // Only the release click follows the key: 15 ms, then silence.
        Assert.InRange(Samples(headset, talking).Count(sample => sample != 0), 1, 720 * 2);
        var quiet = Length(headset);
        await Settle();
        Assert.DoesNotContain(Samples(headset, quiet), sample => sample != 0);

        string? status = null;
        // Subscribed before the second member arrives; that arrival must end the solo test with
        // this status.
        member.StatusChanged += message => status = message;
        var other = await SignedInAsync();
        await other.JoinPrivateTestAsync(code, default);
        await Settle(400);
        Assert.Equal("Une autre personne a rejoint : l’essai solo est arrêté. Créez un nouveau code privé.", status);
        Assert.False(member.SoloMonitoring);
    });
}

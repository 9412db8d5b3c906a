/*
 * Wraps the native Discord SDK client for voice: account sign-in through a PKCE authorization
 * code, private lobby calls for an audio test or game radio, push-to-talk gating and per-speaker
 * audio processing. Operations that drive the SDK call CheckThread, which requires the creating
 * thread, and ready is only completed inside Pump, so Pump must keep running for sign-in to
 * finish. Each request passes a fresh operation number as callback data, and the handlers complete
 * the matching completion source only while that number is current. The capture and receive
 * callbacks read talk, connection and routing state through Volatile fields. They drop or silence
 * audio once Pump has not run for more than 500 ms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Nexus.Voice;

/// <summary>Lifecycle privé PKCE/SDK. Toutes les méthodes publiques et callbacks passent par <see cref="Pump"/>.</summary>
public sealed partial class DiscordVoiceClient : IDisposable
{
    public const ulong ApplicationId = 0;
    public const string ExpectedSdk = "1.11.24259";
    /// <summary>
    /// The thread that constructed the client; CheckThread rejects SDK use from any other thread.
    /// </summary>
    private readonly int ownerThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// One RadioDsp per remote user id, created lazily by the receive callback and cleared by
    /// StopCall, so the dictionary is concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, RadioDsp> filters = new();
    /// <summary>
    /// Native handles; an Opaque of 0 means the handle is not held, which the call checks and the
    /// drop logic rely on.
    /// </summary>
    private Native.Handle client, call, args, verifier, challenge;
    private bool disposed, authorizing;
    /// <summary>
    /// These 0/1 flags are kept as ints so the audio callbacks can read them, and SetTalking can
    /// swap them, through Volatile and Interlocked.
    /// </summary>
    private int held, connected, effect, receiveAudio;
    /// <summary>
    /// lastPump is the liveness stamp for the audio callbacks; each operation field holds the
    /// nextOperation number of the request in flight, or 0 when none is.
    /// </summary>
    private long lastPump, lastRoster, nextOperation, authOperation, joinOperation;
    private volatile SoloMonitor? monitor;
    /// <summary>
    /// monitor and gameAudio are volatile because the audio callbacks read them while StopCall
    /// swaps them out.
    /// </summary>
    private SoloMonitor? radioCues; private volatile GameAudioOutput? gameAudio; private VoiceRoutingSnapshot? gameRouting; private GameVoiceFrame? localGameFrame; private volatile bool gameRoutingRequired; private string? serverBindingToken;
    /// <summary>
    /// These completion sources bridge native callbacks to awaits; each is created per operation
    /// and set back to null in its method's finally.
    /// </summary>
    private TaskCompletionSource<(string, string)>? authorization; private TaskCompletionSource<(string, int)>? token; private TaskCompletionSource? updated, ready; private TaskCompletionSource<ulong>? joined;
    /// <summary>
    /// Callback delegates live in readonly fields so the callbacks handed to native code stay
    /// referenced; Dispose keeps them alive until the client is dropped.
    /// </summary>
    private readonly Native.Authorized authorizedCallback; private readonly Native.Token tokenCallback; private readonly Native.Completed updatedCallback;
    private readonly Native.Lobby lobbyCallback; private readonly Native.Received receivedCallback; private readonly Native.Captured capturedCallback;
    private Native.GuildChannels? guildChannelsCallback; private Native.Completed? guildActionCallback; private Native.GuildSelected? guildSelectedCallback;
    private TaskCompletionSource<IReadOnlyDictionary<ulong, string>>? guildChannels; private TaskCompletionSource? guildAction; private long guildOperation;

    /// <summary>
    /// HasGameRouting is true only while a snapshot is stored and reports itself fresh at the
    /// current tick.
    /// </summary>
    public bool GameRadioMode => gameRoutingRequired; public bool HasGameRouting => Volatile.Read(in gameRouting)?.Fresh(Environment.TickCount64) == true;
    /// <summary>
    /// A snapshot that is already stale on arrival is rejected; an accepted one is published with
    /// Volatile.Write for the audio callbacks.
    /// </summary>
    public void UpdateAuthorizedGameRouting(VoiceRoutingSnapshot snapshot) { CheckThread(); if (!snapshot.Fresh(Environment.TickCount64)) throw new InvalidDataException("Les états radio du serveur ont expiré."); Volatile.Write(ref gameRouting, snapshot); }
    /// <summary>Position/effet sont locaux ; seule l’autorisation descend du serveur.</summary>
    public void UpdateGameFrame(GameVoiceFrame? frame)
    {
        // Outside game radio mode the expression below is false, so any frame update releases
        // push-to-talk.
        CheckThread(); Volatile.Write(ref localGameFrame, frame);
        // Le flux micro ne peut pas encore attendre le serveur : il se coupe
        // immédiatement puis réautorise l’exacte TS/route lors de l’update.
        SetTalking(gameRoutingRequired && Volatile.Read(in gameRouting)?.MayTransmit(frame, Environment.TickCount64, false) == true);
    }
    public async Task BindGameIdentityAsync(Func<string, CancellationToken, Task> bind, CancellationToken ct)
    {
        // The access token saved by a successful sign-in is handed to the bind delegate; it is
        // cleared when a new sign-in starts and on Dispose.
        CheckThread(); if (!IsReady || string.IsNullOrEmpty(serverBindingToken)) throw new InvalidOperationException("Reconnectez votre compte Discord avant d’activer la radio RP.");
        await bind(serverBindingToken, ct); CheckThread();
    }
    public bool SoloMonitoring => monitor != null; public event Action<string>? StatusChanged;
    public bool IsReady => !disposed && Native.Discord_Client_GetStatus(ref client) == 3;
    public bool IsVoiceConnected => Volatile.Read(in connected) == 1;
    public int Participants { get; private set; }
    /// <summary>
    /// Stored as an int so the receive and capture callbacks can read it with Volatile.
    /// </summary>
    public VoiceEffect Effect { get => (VoiceEffect)Volatile.Read(in effect); set => Volatile.Write(ref effect, (int)value); }
    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters, exactly the form that JoinPrivateTestAsync
    /// accepts.
    /// </summary>
    public static string CreatePrivateInvite() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private static TaskCompletionSource<T> Completion<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    public static string SdkVersion =>
        $"{Native.Discord_Client_GetVersionMajor()}.{Native.Discord_Client_GetVersionMinor()}.{Native.Discord_Client_GetVersionPatch()}";
    public DiscordVoiceClient()
    {
        // The process must be 64-bit, and the loaded SDK must report exactly ExpectedSdk as its
        // major.minor.patch string.
        if (!Environment.Is64BitProcess || SdkVersion != ExpectedSdk)
            throw new InvalidOperationException("Version ou architecture du SDK Discord incompatible. Réinstallez ce launcher.");
        authorizedCallback = OnAuthorized; tokenCallback = OnToken; updatedCallback = OnUpdated;
        lobbyCallback = OnLobby; receivedCallback = OnReceived; capturedCallback = OnCaptured;
        // If any setup step after Init throws, the native client is dropped before the exception
        // is rethrown.
        Native.Discord_Client_Init(ref client);
        try
        {
            Native.Discord_Client_SetApplicationId(ref client, ApplicationId);
            // The client starts fully self-muted and stays that way until SetTalking opens it.
            Native.Discord_Client_SetSelfMuteAll(ref client, true);
            Native.Discord_Client_SetNoiseCancellation(ref client, false);
            InitializeGuildVoice();
            // Seeding lastPump stops the audio callbacks from treating the client as stalled
            // before the first Pump.
            lastPump = Environment.TickCount64;
        }
        catch { Native.Discord_Client_Drop(ref client); throw; }
    }
    /// <summary>
    /// Throws ObjectDisposedException after Dispose, and InvalidOperationException on any thread
    /// other than the creator.
    /// </summary>
    private void CheckThread() { ObjectDisposedException.ThrowIf(disposed, this); if (Environment.CurrentManagedThreadId != ownerThread) throw new InvalidOperationException("Le SDK vocal doit être piloté depuis le fil de son interface."); }
    public void Pump()
    {
        // Runs queued SDK callbacks, then stamps lastPump; the audio callbacks treat a gap of more
        // than 500 ms since this stamp as a stall.
        CheckThread(); Native.Discord_RunCallbacks(); Volatile.Write(ref lastPump, Environment.TickCount64);
        // ready is completed only here, so the final wait in AuthenticateAsync depends on Pump
        // continuing to run.
        if (IsReady) ready?.TrySetResult();
        if (call.Opaque == 0) return;
        // When the client is not ready or the call status is not 4, push-to-talk is forced off;
        // gameAudio receives true only while the call is active and routing is fresh.
        monitor?.Pump(); radioCues?.Pump(); bool active = IsReady && Native.Discord_Call_GetStatus(ref call) == 4; if (!active) SetTalking(false);
        Volatile.Write(ref connected, active ? 1 : 0); gameAudio?.Pump(active && HasGameRouting);
        // The roster is read at most every 250 ms: pumps at 0, 100, 200 and 300 ms read it at 0
        // and 300 ms. lastRoster starts at 0, so the first pump with a call reads it.
        if (Environment.TickCount64 - lastRoster < 250) return;
        lastRoster = Environment.TickCount64;
        Native.Discord_Call_GetParticipants(ref call, out var active_ids);
        try
        {
            // More than 1024 ids is treated as invalid data; the finally still frees the native
            // array.
            if (active_ids.Size > 1024) throw new InvalidDataException("Liste vocale Discord invalide.");
            Participants = checked((int)active_ids.Size);
            // A solo test ends as soon as a second participant appears. Otherwise the cap is 2 for
            // private tests and MaximumPeers for game radio, and going over it ends the call.
            if (Participants > 1 && SoloMonitoring) { StopCall(); StatusChanged?.Invoke("Une autre personne a rejoint : l’essai solo est arrêté. Créez un nouveau code privé."); return; }
            var maximum = gameRoutingRequired ? VoiceRoutingSnapshot.MaximumPeers : 2;
            if (Participants > maximum) { StopCall(); StatusChanged?.Invoke("La capacité de cet appel vocal est dépassée. Micro coupé."); }
        }
        finally { Native.Discord_Free(active_ids.Ptr); }
    }
    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        // A second sign-in is refused while one is running, and a client that is already ready
        // returns at once.
        CheckThread(); if (authorizing) throw new InvalidOperationException("Une connexion Discord est déjà en cours."); if (IsReady) return;
        serverBindingToken = null;
        authorizing = true; authOperation = ++nextOperation;
        // The whole flow, including the user's consent in Discord or the browser, must finish
        // within three minutes or before the caller cancels.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromMinutes(3)); var ct = timeout.Token;
        try
        {
            authorization = Completion<(string, string)>(); token = Completion<(string, int)>();
            updated = new(TaskCreationOptions.RunContinuationsAsynchronously); ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The verifier is created first and its challenge goes into the authorization args;
            // the verifier text is sent later with the code in the token exchange.
            Native.Discord_Client_CreateAuthorizationCodeVerifier(ref client, out verifier);
            Native.Discord_AuthorizationCodeVerifier_Challenge(ref verifier, out challenge);
            Native.Discord_AuthorizationArgs_Init(out args);
            Native.Discord_AuthorizationArgs_SetClientId(ref args, ApplicationId);
            Native.Discord_Client_GetDefaultCommunicationScopes(out var s); var scopes = Native.Take(s);
            // The scope list is split on spaces and compared ordinally; if no entry is exactly
            // identify, it is appended, so "a b" becomes "a b identify".
            if (!scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("identify", StringComparer.Ordinal)) scopes += " identify";
            using (var scope = new Native.Input(scopes)) Native.Discord_AuthorizationArgs_SetScopes(ref args, scope.Value);
            Native.Discord_AuthorizationArgs_SetCodeChallenge(ref args, ref challenge);
            StatusChanged?.Invoke("Autorisez NEXUS dans la fenêtre Discord ou le navigateur.");
            // Every native call carries authOperation as data, so OnAuthorized, OnToken and
            // OnUpdated ignore replies from an earlier, abandoned attempt.
            Native.Discord_Client_Authorize(ref client, ref args, authorizedCallback, 0, (IntPtr)authOperation);
            var grant = await authorization.Task.WaitAsync(ct); ct.ThrowIfCancellationRequested(); CheckThread();
            Native.Discord_AuthorizationCodeVerifier_Verifier(ref verifier, out var v);
            using (var code = new Native.Input(grant.Item1)) using (var verify = new Native.Input(Native.Take(v))) using (var redirect = new Native.Input(grant.Item2))
                Native.Discord_Client_GetToken(ref client, ApplicationId, code.Value, verify.Value, redirect.Value, tokenCallback, 0, (IntPtr)authOperation);
            // Only the access token and its type are kept, and both are passed to UpdateToken.
            var access = await token.Task.WaitAsync(ct); ct.ThrowIfCancellationRequested(); CheckThread();
            using (var valueText = new Native.Input(access.Item1)) Native.Discord_Client_UpdateToken(ref client, access.Item2, valueText.Value, updatedCallback, 0, (IntPtr)authOperation);
            // Connect is only called after the token update is confirmed; the flow then waits for
            // Pump to observe the ready state.
            await updated.Task.WaitAsync(ct); ct.ThrowIfCancellationRequested(); CheckThread(); Native.Discord_Client_Connect(ref client);
            // The access token becomes the server binding token only after every step has
            // succeeded.
            await ready.Task.WaitAsync(ct); ct.ThrowIfCancellationRequested(); CheckThread(); serverBindingToken = access.Item1; StatusChanged?.Invoke("Discord connecté. Le micro reste coupé jusqu'à un appui pour parler.");
        }
        catch { if (!disposed) { Native.Discord_Client_AbortAuthorize(ref client); Native.Discord_Client_Disconnect(ref client); } throw; }
        finally { if (!disposed) DropAuthorization(); authorizing = false; authOperation = 0; authorization = null; token = null; updated = null; ready = null; }
    }

    /// <summary>Essai distinct : un code privé de 32 octets crée un lobby non public compatible avec le Discord SDK.</summary>
    public async Task JoinPrivateTestAsync(string invite, CancellationToken ct)
    {
        // Private tests are refused while a guild voice channel is selected.
        CheckThread(); if (!IsReady) throw new InvalidOperationException("Connectez d'abord votre compte Discord."); if (SelectedGuildChannelId != 0) throw new InvalidOperationException("Quittez le salon vocal Discord avant de démarrer l’essai audio séparé.");
        // Ne jamais ajouter un préfixe, normaliser les espaces ou accepter Base64 : le contrat gateway joue sur ces 64 bornes exactes.
        if (!Regex.IsMatch(invite, @"\A[a-fA-F0-9]{64}\z", RegexOptions.CultureInvariant)) throw new InvalidOperationException("Collez le code privé de 64 caractères créé pour cet essai.");
        if (joined != null) throw new InvalidOperationException("Une connexion au salon est déjà en cours.");
        // The invite is lowercased before use, so the upper-case and lower-case forms of the same
        // hex join one lobby.
        await JoinLobbyAsync("zentarex.private-voice-test.v1." + invite.ToLowerInvariant(), false, ct);
    }

    public async Task JoinGameRadioAsync(string secret, CancellationToken ct)
    {
        CheckThread();
        // Unlike the test invite, only lowercase hex is accepted and the secret is used as given;
        // a null secret fails the match.
        if (!Regex.IsMatch(secret ?? "", @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("Session radio NEXUS invalide.");
        if (!IsReady) throw new InvalidOperationException("Connectez votre compte Discord.");
        if (SelectedGuildChannelId != 0) throw new InvalidOperationException("Quittez le vocal Discord classique pour démarrer la radio RP intégrée.");
        // joined is non-null only while a lobby join runs, so it also serves as the in-progress
        // guard.
        if (joined != null) throw new InvalidOperationException("Une connexion radio est déjà en cours.");
        await JoinLobbyAsync("zentarex.game-radio.v1." + secret, true, ct);
    }
    private async Task JoinLobbyAsync(string secret, bool game, CancellationToken ct)
    {
        // StopCall resets gameRoutingRequired to false, so the mode has to be set after it and not
        // before.
        StopCall(); gameRoutingRequired = game;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        joined = Completion<ulong>(); joinOperation = ++nextOperation;
        try
        {
            using (var value = new Native.Input(secret)) Native.Discord_Client_CreateOrJoinLobby(ref client, value.Value, lobbyCallback, 0, (IntPtr)joinOperation);
            var lobby = await joined.Task.WaitAsync(timeout.Token); timeout.Token.ThrowIfCancellationRequested(); CheckThread();
            if (!Native.Discord_Client_StartCallWithAudioCallbacks(ref client, lobby, receivedCallback, 0, 0, capturedCallback, 0, 0, out call))
                throw new InvalidOperationException("Discord n'a pas démarré cet appel.");
            // The call starts with push-to-talk off and self-mute on, so nothing is sent until
            // SetTalking opens it.
            Native.Discord_Call_SetAudioMode(ref call, 2); Native.Discord_Call_SetPTTActive(ref call, false); Native.Discord_Call_SetSelfMute(ref call, true);
            if (game) { radioCues = new SoloMonitor(); gameAudio = new GameAudioOutput(); }
            // Receiving is enabled only after the call and any game outputs have been set up.
            Volatile.Write(ref receiveAudio, 1);
            StatusChanged?.Invoke("Connexion au salon privé…");
        }
        finally { joined = null; joinOperation = 0; }
    }
    public void SetTalking(bool active)
    {
        // Talking needs a connected call; in game mode the stored routing must also allow the
        // current local frame to transmit.
        CheckThread(); active &= IsVoiceConnected && call.Opaque > 0;
        if (gameRoutingRequired) active = active && Volatile.Read(in gameRouting)?.MayTransmit(Volatile.Read(in localGameFrame), Environment.TickCount64, false) == true;
        // Interlocked.Exchange returns the previous state, so the monitor gate changes only on an
        // actual transition.
        var was = Interlocked.Exchange(ref held, active ? 1 : 0) == 1;
        if (active != was) monitor?.SetGate(active); radioCues?.SetGate(active && Volatile.Read(in localGameFrame)?.RadioPressed == true);
        // Push-to-talk and self-mute are set as opposites, and the client-wide self-mute follows
        // the same state.
        if (call.Opaque != 0) { Native.Discord_Call_SetPTTActive(ref call, active); Native.Discord_Call_SetSelfMute(ref call, !active); }
        Native.Discord_Client_SetSelfMuteAll(ref client, !active);
    }
    public void StopCall()
    {
        // The flags read by the audio callbacks are cleared first, so the callbacks stop receiving
        // and transmitting before the outputs are disposed.
        CheckThread(); Volatile.Write(ref receiveAudio, 0); Volatile.Write(ref held, 0); Volatile.Write(ref connected, 0);
        // monitor and gameAudio are detached from their fields before Dispose, so a callback that
        // reads the field gets null instead of a disposed object.
        var old = monitor; monitor = null; old?.Dispose();
        radioCues?.Dispose(); radioCues = null; var oldOutput = gameAudio; gameAudio = null; oldOutput?.Dispose();
        Native.Discord_Client_SetSelfMuteAll(ref client, true);
        Native.Discord_Client_EndCalls(ref client, 0, 0, 0);
        if (call.Opaque != 0) { Native.Discord_Call_Drop(ref call); call = default; }
        // All per-call state is reset, including the game mode flag, so the next join starts from
        // default values.
        Participants = 0; filters.Clear(); Volatile.Write(ref gameRouting, null); Volatile.Write(ref localGameFrame, null); gameRoutingRequired = false;
    }

    /// <summary>Permet à l’UI d’écouter son propre micro uniquement dans un appel privé à sa charge.</summary>
    public void EnableSoloMonitoring()
    {
        // Allowed only in a call with at most one participant; calling it again keeps the existing
        // monitor.
        CheckThread(); if (call.Opaque == 0 || Participants > 1) throw new InvalidOperationException("L’essai solo nécessite un appel privé sans autre participant.");
        monitor ??= new SoloMonitor();
    }
    public void SilenceSoloMonitoring() { CheckThread(); monitor?.Flush(); }
    private void DropAuthorization()
    {
        // Each handle is dropped only if it is held and is then reset to default, so a second call
        // does nothing.
        if (args.Opaque != 0) { Native.Discord_AuthorizationArgs_Drop(ref args); args = default; }
        if (challenge.Opaque != 0) { Native.Discord_AuthorizationCodeChallenge_Drop(ref challenge); challenge = default; }
        if (verifier.Opaque != 0) { Native.Discord_AuthorizationCodeVerifier_Drop(ref verifier); verifier = default; }
    }
    private void OnAuthorized(IntPtr result, Native.Text code, Native.Text redirect, IntPtr data)
    {
        // The code and redirect strings are freed in the finally whether the reply is used,
        // ignored or fails.
        try
        {
            var ok = Native.Result(result);
            // Native.Result is evaluated first for every reply; replies not tagged with the
            // current authOperation are ignored.
            if (data != (IntPtr)authOperation || authOperation == 0) return;
            if (ok) authorization?.TrySetResult((Native.Read(code), Native.Read(redirect)));
            else authorization?.TrySetException(new InvalidOperationException("Autorisation Discord refusée ou annulée. Vérifiez aussi la configuration Public Client et l'URL de redirection."));
        }
        catch { authorization?.TrySetException(new InvalidOperationException("Réponse d'autorisation Discord invalide.")); }
        finally { Native.Discord_Free(code.Ptr); Native.Discord_Free(redirect.Ptr); }
    }
    private void OnToken(IntPtr result, Native.Text access, Native.Text refresh, int type, int expires, Native.Text scopes, IntPtr data)
    {
        // The refresh token, expiry and scopes are not kept; all three native strings are freed in
        // the finally.
        try
        {
            var ok = Native.Result(result);
            if (data != (IntPtr)authOperation || authOperation == 0) return;
            if (ok) token?.TrySetResult((Native.Read(access), type));
            else token?.TrySetException(new InvalidOperationException("Échange de connexion Discord refusé. Vérifiez les autorisations vocales de l'application."));
        }
        catch { token?.TrySetException(new InvalidOperationException("Réponse de connexion Discord invalide.")); }
        finally { Native.Discord_Free(access.Ptr); Native.Discord_Free(refresh.Ptr); Native.Discord_Free(scopes.Ptr); }
    }
    private void OnUpdated(IntPtr result, IntPtr data)
    {
        try
        {
            var ok = Native.Result(result);
            if (data != (IntPtr)authOperation || authOperation == 0) return;
            if (ok) updated?.TrySetResult();
            else updated?.TrySetException(new InvalidOperationException("Discord n'a pas accepté cette session."));
        }
        catch { updated?.TrySetException(new InvalidOperationException("Échec de validation de la session Discord.")); }
    }
    private void OnLobby(IntPtr result, ulong id, IntPtr data)
    {
        try
        {
            var ok = Native.Result(result);
            // A lobby id of 0 counts as a failure even when the result reports success.
            if (data != (IntPtr)joinOperation || joinOperation == 0) return;
            if (ok && id > 0) joined?.TrySetResult(id);
            else joined?.TrySetException(new InvalidOperationException("Salon vocal indisponible. Vérifiez l'accès aux communications dans votre application Discord."));
        }
        catch { joined?.TrySetException(new InvalidOperationException("Réponse du salon Discord invalide.")); }
    }
    /// <summary>
    /// Handles each received audio frame from one remote user, working in place on the native
    /// buffer.
    /// </summary>
    private unsafe void OnReceived(ulong user, IntPtr samples, ulong frames, int rate, ulong channels, IntPtr mute, IntPtr data)
    {
        // The frame is marked muted first, so every early return leaves it muted; only the
        // non-routed path below clears the flag.
        if (mute != 0) Marshal.WriteByte(mute, 1);
        try
        {
            // A frame is dropped when receiving is off, Pump has stalled for over 500 ms, the
            // buffer is null, frames exceed 19,200, or channels is not 1 or 2.
            if (Volatile.Read(in receiveAudio) != 1 || Environment.TickCount64 - Volatile.Read(in lastPump) > 500 ||
                samples == 0 || frames > 19_200 || channels is < 1 or > 2) return;
            // The span covers frames × channels interleaved samples: 960 stereo frames give 1,920
            // shorts, and at most 38,400.
            var pcm = new Span<short>((void*)samples, checked((int)(frames * channels)));
            // Nulle part, sauf mode NEXUSN3PL : l’autorité serveur décide d’exister.
            var snapshot = Volatile.Read(in gameRouting);
            // In game mode nothing is heard until a routing snapshot exists.
            if (gameRoutingRequired && snapshot == null) return;
            if (snapshot != null)
            {
                // A local frame marked not alive or unable to speak silences all incoming voice.
                var local = Volatile.Read(in localGameFrame); if (local != null && (!local.Alive || !local.CanSpeak)) return;
                // The listener's heading is passed only when the local frame belongs to the
                // snapshot's listener and is in the same world; otherwise null is passed.
                var route = snapshot.Route(user, Environment.TickCount64, local?.SteamId == snapshot.ListenerSteamId && local.World == snapshot.Listener.World ? local.Heading : null);
                if (!route.Audible) return;
                // Each user keeps a persistent RadioDsp; the route's effect and gain are applied
                // in place, then the samples go to the game output with the route's pan while the
                // native frame stays muted.
                filters.GetOrAdd(user, _ => new RadioDsp()).Process(pcm, rate, (int)channels, route.Effect, route.Gain);
                gameAudio?.Enqueue(user, pcm, rate, (int)channels, route.Pan);
                return;
            }
            else filters.GetOrAdd(user, _ => new RadioDsp()).Process(pcm, rate, (int)channels, Effect, 1);
            // Reached only on the non-routed path, after processing with the selected Effect at
            // gain 1; clearing the flag lets the processed buffer play.
            if (mute != 0) Marshal.WriteByte(mute, 0);
        }
        catch { /* jamais d'exception native dans Discord */ }
    }
    private unsafe void OnCaptured(IntPtr samples, ulong frames, int rate, ulong channels, IntPtr data)
    {
        try
        {
            if (samples == 0 || frames > 19_200 || channels is < 1 or > 2) return;
            var pcm = new Span<short>((void*)samples, checked((int)(frames * channels)));
            // Transmission needs push-to-talk held, a connected call and a Pump within the last
            // 500 ms; game mode also requires routing to allow the current local frame.
            var held_now = Volatile.Read(in held) == 1 && Volatile.Read(in connected) == 1 && Environment.TickCount64 - Volatile.Read(in lastPump) <= 500;
            if (gameRoutingRequired) held_now &= Volatile.Read(in gameRouting)?.MayTransmit(Volatile.Read(in localGameFrame), Environment.TickCount64, false) == true;
            var listener = monitor;
            // During solo monitoring, captured audio reaches only the local monitor and the
            // outgoing buffer is always zeroed; without a monitor, the buffer is zeroed whenever
            // transmission is not allowed.
            if (listener != null)
            {
                // Lecture seule et strictement limitée au porteur du micro.
                try { if (held_now) listener.Capture(pcm, rate, (int)channels, Effect); }
                finally { pcm.Clear(); }
            }
            else if (!held_now) pcm.Clear();
        }
        catch { /* jamais d'exception native dans Discord */ }
    }
    public void Dispose()
    {
        // Dispose returns early once done. disposed is set only after StopCall runs, because
        // CheckThread inside StopCall throws once the flag is true.
        if (disposed) return; CheckThread(); StopCall(); Native.Discord_Client_AbortAuthorize(ref client); Native.Discord_Client_Disconnect(ref client); Native.Discord_Client_Drop(ref client); client = default; serverBindingToken = null;
        // KeepAlive holds the callback delegates until the native client has been dropped.
        DropAuthorization(); disposed = true; GC.KeepAlive(authorizedCallback); GC.KeepAlive(tokenCallback); GC.KeepAlive(updatedCallback); GC.KeepAlive(lobbyCallback); GC.KeepAlive(receivedCallback); GC.KeepAlive(capturedCallback);
    }
}

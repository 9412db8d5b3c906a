/*
 * Builds a WPF window in code that drives a Discord voice client for three uses: an in-game RP
 * radio routed by server state, a classic Discord guild voice channel, and a private or solo test
 * call. Most button handlers go through Run, which allows one operation at a time under a
 * cancellable token linked to the window lifetime. A 16 ms timer pumps the client and feeds game
 * bridge frames into it. A 250 ms timer refreshes server routing during game radio, and a 30 s
 * heartbeat revalidates the launcher session and tears the call down if that fails. UpdateState
 * recomputes every control's enabled state from busy, client readiness and bridge presence.
 */
using System.Globalization;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Nexus.Voice;

namespace Nexus.Launcher;

public sealed class VoiceWindow : Window {
    /// <summary>
    /// Awaited before most connecting actions and by the heartbeat; any exception it throws during
    /// the heartbeat is treated as a lost session.
    /// </summary>
    private readonly Func<CancellationToken, Task> validateSession;
    /// <summary>
    /// Cancelled once when the window closes; operation and timer-driven request tokens are linked
    /// to it, so closing aborts them.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// About 60 ticks per second; each tick pumps the voice client and polls the game bridge.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly DispatcherTimer heartbeat = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    private readonly TextBlock roster = new() { Margin = new Thickness(0, 8, 0, 12) };
    private readonly PasswordBox invite = new() { MaxLength = 64 };
    private readonly Button login = new() { Content = "Connecter mon compte Discord" };
    private readonly Button join = new() { Content = "Rejoindre le salon privé" };
    private readonly Button talk = new() { Content = "Maintenir pour parler", IsEnabled = false };
    private readonly Button leave = new() { Content = "Quitter le salon" };
    private readonly Button solo = new() { Content = "Démarrer l’essai solo dans Arma" };
    private readonly Button guildJoin = new() { Content = "Rejoindre le vocal ZENTAREX dans Discord" };
    private readonly Button gameRadio = new() { Content = "Démarrer la radio RP en jeu" };
    /// <summary>
    /// Started only after a game radio join has fetched its first routing; each tick re-reads
    /// server state through RefreshGameStateAsync.
    /// </summary>
    private readonly DispatcherTimer gameStateTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly Func<string, CancellationToken, Task>? bindGameVoice;
    private readonly Func<CancellationToken, Task<GameVoiceSession>>? gameSession;
    private readonly Func<CancellationToken, Task<GameVoiceState>>? gameState;
    /// <summary>
    /// Set by the game radio join and cleared by StopGameBridge, which also makes an in-flight
    /// RefreshGameRouting discard its result.
    /// </summary>
    private GameVoiceSession? currentGameSession;
    /// <summary>
    /// Guards against overlapping state reads when a request outlasts the 250 ms tick.
    /// </summary>
    private bool readingGameState;
    private readonly Button guildLeave = new() { Content = "Quitter le vocal Discord" };
    private readonly TextBlock guildStatus = new() {
        Text = "Salon ZENTAREX non connecté.",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 12)
    };
    private readonly Button install = new() { Content = "Préparer la radio automatiquement" };
    private readonly Button disableModule = new() { Content = "Désactiver le module au prochain lancement" };
    private readonly TextBlock gameStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) };
    private readonly CheckBox radio = new() { Content = "Écouter avec le filtre radio", IsChecked = true, Margin = new Thickness(0, 6, 0, 14) };
    /// <summary>
    /// Non-null while a game radio or solo run owns the bridge; UpdateState uses this to lock out
    /// the other call modes.
    /// </summary>
    private IGameVoiceBridge? gameBridge;
    /// <summary>
    /// Shared transport created on load, reused as gameBridge and polled as inactive while no run
    /// owns it; disposed only when the window closes.
    /// </summary>
    private GameBridge? voiceTransport;
    private readonly bool canInstall;
    private readonly bool canDisable;
    private DiscordVoiceClient? voice;
    /// <summary>
    /// True while Run executes an action; the 16 ms tick also skips bridge polling while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set first in the Closed handler so callbacks and catch blocks that resume after an await
    /// leave the UI alone.
    /// </summary>
    private bool closed;
    private bool validating;
    /// <summary>
    /// Token source of the running operation, so Leave and a failed heartbeat can cancel it; null
    /// when idle.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Starts at -1 so the first UpdateState always records a value; status text is rewritten only
    /// when the call moves into the connected state.
    /// </summary>
    private int lastCallState = -1;

    public VoiceWindow(
        Window owner,
        Func<CancellationToken, Task> validateSession,
        Func<CancellationToken, Task>? installSolo = null,
        Action? disableSolo = null,
        Func<CancellationToken, Task<GuildVoiceConfiguration>>? guildConfiguration = null,
        Func<string, CancellationToken, Task>? bindGameVoice = null,
        Func<CancellationToken, Task<GameVoiceSession>>? gameSession = null,
        Func<CancellationToken, Task<GameVoiceState>>? gameState = null) {
        this.validateSession = validateSession;
        canInstall = installSolo != null;
        canDisable = disableSolo != null;
        // WPF refuses an Owner window that has never been shown, so ownership is set only when the
        // launcher window is visible.
        if (owner.IsVisible) Owner = owner;
        Title = "NEXUS · Radio Discord";
        this.bindGameVoice = bindGameVoice;
        this.gameSession = gameSession;
        this.gameState = gameState;
        Width = 640; Height = 650; MinWidth = 520; MinHeight = 590;
        Background = owner.Background;
        Foreground = owner.Foreground;
        FontFamily = owner.FontFamily;
        FontSize = 14;
        // Merges the launcher's resources so its styles resolve inside this window too.
        Resources.MergedDictionaries.Add(owner.Resources);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock {
            Text = "Radio Discord",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock {
            Text =
                "Préparez le module, rejoignez le serveur Arma puis connectez Discord pour démarrer la radio RP. " +
                "Les touches et les réglages TFAR commandent la voix de proximité et les radios courte et longue portée.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 18)
        });
        panel.Children.Add(install);
        panel.Children.Add(login);
        panel.Children.Add(status);
        gameRadio.Margin = new Thickness(0, 8, 0, 12);
        panel.Children.Add(gameRadio);
        panel.Children.Add(gameStatus);
        panel.Children.Add(roster);
        panel.Children.Add(leave);
        // Game radio join: validates the session, binds the Discord account to the player, opens a
        // server session, then joins the call with that session's secret.
        gameRadio.Click += async (_, _) => await Run(async ct => {
            if (bindGameVoice == null || gameSession == null || gameState == null)
                throw new InvalidOperationException("Le service radio RP n’est pas configuré dans ce launcher.");
            await validateSession(ct);
            // Clears any earlier solo or game run so its timer and session cannot mix with the new
            // one.
            StopGameBridge();
            gameStatus.Text = "Association du compte Discord à votre personnage…";
            await Engine().BindGameIdentityAsync(bindGameVoice, ct);
            gameStatus.Text = "Ouverture de la session radio sur le serveur Arma…";
            currentGameSession = await gameSession(ct);
            // From here on a failure stops both the bridge and the call before rethrowing, so Run
            // reports the error and no half-joined call remains.
            try {
                // The bridge is the shared transport; ??= creates it if Loaded has not already
                // done so.
                gameBridge = voiceTransport ??= new GameBridge();
                await Engine().JoinGameRadioAsync(currentGameSession.Secret, ct);
                // Routing is fetched once before periodic refresh starts, so a server or identity
                // mismatch aborts the join instead of surfacing later.
                await RefreshGameRouting(ct);
                gameStateTimer.Start();
                status.Text = "Connexion de la radio RP… Reprenez Arma ; le micro reste soumis aux touches et aux états du serveur.";
            }
            catch {
                StopGameBridge();
                voice?.StopCall();
                throw;
            }
        });
        var mainContent = panel;
        // The panel variable is reused for the expander's content, while mainContent keeps the
        // top-level panel.
        panel = new StackPanel();
        var diagnostics = new Expander {
            Header = "Diagnostics et vocal Discord classique",
            Content = panel,
            Foreground = owner.Foreground,
            Margin = new Thickness(0, 20, 0, 0)
        };
        mainContent.Children.Add(diagnostics);
        panel.Children.Add(new TextBlock {
            Text = "Salon du serveur Discord",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 8)
        });
        panel.Children.Add(new TextBlock {
            Text =
                "Rejoignez le salon ZENTAREX avec votre compte Discord. Le son de ce salon reste un vocal Discord classique : " +
                "les fréquences et la proximité TFAR ne s’y appliquent pas.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        guildJoin.Style = (Style)owner.FindResource("SecondaryButton");
        guildLeave.Style = (Style)owner.FindResource("SecondaryButton");
        guildLeave.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(guildJoin);
        panel.Children.Add(guildLeave);
        panel.Children.Add(guildStatus);
        guildJoin.Click += async (_, _) => await Run(async ct => {
            await validateSession(ct);
            // A missing configuration delegate throws inside the Run action, so the message
            // appears in the status line like any other failure.
            var configuration = await (guildConfiguration ?? throw new InvalidOperationException(
                "Le salon Discord ZENTAREX n’est pas encore configuré."))(ct);
            if (!configuration.Enabled)
                throw new InvalidOperationException("L’administrateur doit encore configurer le serveur et le salon vocal Discord ZENTAREX.");
            // Guild voice is a plain Discord call, so any game or solo bridge is stopped before
            // joining.
            StopGameBridge();
            var channelName = await Engine().JoinGuildVoiceAsync(
                new GuildVoiceTarget(configuration.GuildId, configuration.ChannelId), ct);
            guildStatus.Text = "Discord a accepté la connexion à « " + channelName + " ». Vérifiez votre présence dans le salon Discord.";
        });
        // With no client yet, this completes immediately and does nothing.
        guildLeave.Click += async (_, _) => await Run(ct =>
            voice?.LeaveGuildVoiceAsync(ct) ?? Task.CompletedTask);
        panel.Children.Add(new TextBlock {
            Text = "Essai seul · casque recommandé",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 8)
        });
        panel.Children.Add(new TextBlock {
            Text =
                "Préparez la radio ici : le launcher vérifie les mods et installe les fichiers nécessaires. " +
                "Lancez ensuite Arma avec Jouer. L’essai solo restitue votre voix et les clics TFAR au casque, " +
                "sans transmettre votre voix aux autres participants.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        install.Style = (Style)owner.FindResource("SecondaryButton");
        // Without an installer the button stays disabled; Run re-enables it afterwards, but
        // UpdateState then applies canInstall again.
        install.IsEnabled = installSolo != null;
        install.Margin = new Thickness(0, 0, 0, 10);
        install.Click += async (_, _) => await Run(async ct => {
            if (installSolo == null) return;
            status.Text = "Préparation de la radio… La progression et l’interruption sont disponibles dans le launcher.";
            await validateSession(ct);
            await installSolo(ct);
            status.Text = "Radio préparée. Cliquez sur Jouer, rejoignez Arma, puis connectez Discord et choisissez Démarrer la radio RP en jeu.";
        });
        disableModule.Style = (Style)owner.FindResource("SecondaryButton");
        disableModule.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(disableModule);
        // Releases the microphone, stops the bridge and ends the call before disabling, so nothing
        // keeps using the module once it is switched off.
        disableModule.Click += async (_, _) => await Run(_ => {
            if (disableSolo != null) {
                ReleaseMicrophone();
                StopGameBridge();
                voice?.StopCall();
                disableSolo();
                status.Text = "Module désactivé au prochain lancement. Les fichiers restent conservés.";
            }
            return Task.CompletedTask;
        });
        solo.Style = (Style)owner.FindResource("SecondaryButton");
        panel.Children.Add(solo);
        panel.Children.Add(new TextBlock {
            Text = "Code privé de l'essai",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 8)
        });
        AutomationProperties.SetName(invite, "Code privé du salon vocal");
        panel.Children.Add(invite);
        var create = new Button {
            Content = "Créer et copier un code",
            Style = (Style)owner.FindResource("SecondaryButton"),
            Margin = new Thickness(0, 10, 0, 10)
        };
        // Not routed through Run, so it works during an operation; the code goes into the box
        // before the clipboard write, so it is kept even when copying fails.
        create.Click += (_, _) => {
            try {
                var code = DiscordVoiceClient.CreatePrivateInvite();
                invite.Password = code;
                Clipboard.SetText(code);
                status.Text = "Code copié. Transmettez-le uniquement à la personne participant à cet essai.";
            } catch {
                status.Text = "Le presse-papiers est indisponible. Réessayez pour créer un autre code.";
            }
        };
        panel.Children.Add(create);
        panel.Children.Add(join);
        radio.Foreground = owner.Foreground;
        // Effect changes apply only to an existing client; Engine reads the checkbox when it
        // creates one.
        radio.Checked += (_, _) => { if (voice != null) voice.Effect = VoiceEffect.Radio; };
        radio.Unchecked += (_, _) => { if (voice != null) voice.Effect = VoiceEffect.Natural; };
        panel.Children.Add(radio);
        panel.Children.Add(talk);
        leave.Margin = new Thickness(0, 12, 0, 0);
        leave.Style = (Style)owner.FindResource("SecondaryButton");
        Content = new ScrollViewer {
            Content = mainContent,
            Background = owner.Background,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        login.Click += async (_, _) => await Run(async ct => {
            await validateSession(ct);
            await Engine().AuthenticateAsync(ct);
        });
        join.Click += async (_, _) => await Run(async ct => {
            await validateSession(ct);
            // Surrounding whitespace from a pasted code is trimmed before joining.
            await Engine().JoinPrivateTestAsync(invite.Password.Trim(), ct);
        });
        solo.Click += async (_, _) => await Run(async ct => {
            await validateSession(ct);
            StopGameBridge();
            try {
                gameBridge = voiceTransport ??= new GameBridge();
                // Uses a freshly generated invite that is never shown or copied, not the code in
                // the box, then switches the client to local monitoring.
                await Engine().JoinPrivateTestAsync(DiscordVoiceClient.CreatePrivateInvite(), ct);
                Engine().EnableSoloMonitoring();
                status.Text = "Essai solo activé. Passez sur Arma et maintenez la touche radio TFAR. Retour au casque uniquement.";
            }
            catch {
                StopGameBridge();
                voice?.StopCall();
                throw;
            }
        });
        // Runs outside Run so it can cancel an in-flight operation; while busy the button is
        // labelled as a cancel button.
        leave.Click += (_, _) => {
            operation?.Cancel(); ReleaseMicrophone(); StopGameBridge(); voice?.StopCall();
            status.Text = "Vous avez quitté le salon. Micro coupé."; UpdateState();
        };
        // Mouse capture keeps the release event coming even if the pointer leaves the button
        // before the click ends.
        talk.PreviewMouseLeftButtonDown += (_, e) => {
            voice?.SetTalking(true);
            talk.CaptureMouse();
            e.Handled = true;
        };
        talk.PreviewMouseLeftButtonUp += (_, e) => { ReleaseMicrophone(); e.Handled = true; };
        // ReleaseMicrophone's ReleaseMouseCapture raises this event again; that second call finds
        // no capture and only sets talking to false.
        talk.LostMouseCapture += (_, _) => ReleaseMicrophone();
        // Space works as push-to-talk while the button has keyboard focus.
        talk.PreviewKeyDown += (_, e) => {
            if (e.Key == System.Windows.Input.Key.Space) {
                voice?.SetTalking(true);
                e.Handled = true;
            }
        };
        talk.PreviewKeyUp += (_, e) => {
            if (e.Key == System.Windows.Input.Key.Space) { ReleaseMicrophone(); e.Handled = true; }
        };
        // Losing focus or deactivating the window stops talking, so the microphone cannot stay
        // open once the press can no longer be seen.
        talk.LostKeyboardFocus += (_, _) => ReleaseMicrophone();
        Deactivated += (_, _) => ReleaseMicrophone();
        timer.Tick += (_, _) => {
            try {
                voice?.Pump();
                // Polling waits while busy so it cannot run during an operation that is still
                // setting up the bridge.
                if (gameBridge != null && !busy) {
                    if (voice?.GameRadioMode == true) {
                        // The bridge is polled as active only when the call is connected and
                        // routing exists; for example, connected without routing yet polls as
                        // inactive.
                        var frame = gameBridge.Poll(voice.IsVoiceConnected && voice.HasGameRouting);
                        voice.UpdateGameFrame(frame);
                        gameStatus.Text = gameBridge.State;
                    }
                    else if (voice?.SoloMonitoring == true) {
                        var frame = gameBridge.Poll(voice.IsVoiceConnected);
                        // Local push-to-talk is deliberately not pushed to other
                        // Discord users; it only mixes an isolated monitor path.
                        voice.SetTalking(frame?.RadioPressed == true);
                        gameStatus.Text = gameBridge.State;
                        // A null frame silences the local monitor path.
                        if (frame == null) voice.SilenceSoloMonitoring();
                    }
                    else StopGameBridge();
                }
                else if (gameBridge == null) voiceTransport?.Poll(false);
                UpdateState();
            } catch (Exception exception) {
                ReleaseMicrophone();
                StopGameBridge();
                voice?.StopCall();
                status.Text = exception is InvalidOperationException ? exception.Message
                    : "Le moteur vocal a rencontré une erreur. Fermez cette fenêtre puis réessayez.";
                timer.Stop();
            }
        };
        gameStateTimer.Tick += async (_, _) => await RefreshGameStateAsync();
        heartbeat.Tick += async (_, _) => await ValidateSessionAsync();
        // Loaded creates the shared transport and starts the pump and heartbeat timers; the game
        // state timer starts only after a game radio join.
        Loaded += (_, _) => {
            voiceTransport ??= new GameBridge();
            status.Text = "Connectez Discord pour commencer. Aucun appel vocal ne démarre automatiquement.";
            UpdateState(); timer.Start(); heartbeat.Start();
        };
        // Cancelling lifetime aborts linked tokens before the client and transport are disposed
        // and the lifetime source itself is released last.
        Closed += (_, _) => {
            closed = true; lifetime.Cancel(); timer.Stop(); heartbeat.Stop(); gameStateTimer.Stop();
            ReleaseMicrophone(); StopGameBridge(); voice?.Dispose(); voice = null;
            voiceTransport?.Dispose(); voiceTransport = null; lifetime.Dispose();
        };
        status.Text = "Connectez Discord pour commencer. Aucun appel vocal ne démarre automatiquement.";
        UpdateState();
    }

    /// <summary>
    /// Fetches server state and hands the voice client a routing snapshot of authorized peers,
    /// rejecting state that belongs to another session or identity.
    /// </summary>
    private async Task RefreshGameRouting(CancellationToken ct) {
        if (gameState == null || currentGameSession == null || voice == null)
            throw new IOException("Session radio absente.");

        // The request duration is measured so the server's expiry can be shortened by the time
        // already spent.
        var started = Environment.TickCount64;
        var state = await gameState(ct);
        // The window may have closed or the bridge stopped during the await; the result is then
        // discarded.
        if (closed || voice == null || currentGameSession == null) return;
        if (state.SessionId != currentGameSession.SessionId
            || state.ListenerSteamId != currentGameSession.ListenerSteamId)
            throw new IOException("La session du serveur a changé. Relancez la radio RP.");

        // Example: ExpiresInMilliseconds 3000 with a 200 ms request gives a snapshot valid for
        // 2800 ms from the local tick count.
        var local = Environment.TickCount64;
        var snapshot = VoiceRoutingSnapshot.FromAuthorizedRoster(
            state.SessionId,
            state.ListenerSteamId,
            state.Peers,
            TimeSpan.FromMilliseconds(state.ExpiresInMilliseconds - (local - started)),
            local);
        // The Discord ID is formatted with the invariant culture so it compares as plain digits
        // with the session's string.
        if (snapshot.Listener.DiscordId.ToString(CultureInfo.InvariantCulture) != currentGameSession.DiscordId)
            throw new IOException("L’identité Discord de la session radio a changé.");
        voice.UpdateAuthorizedGameRouting(snapshot);
    }

    /// <summary>
    /// Timer-driven refresh; on a listed failure it mutes the game frame instead of stopping the
    /// run, so the next tick can recover.
    /// </summary>
    private async Task RefreshGameStateAsync() {
        if (readingGameState || closed || voice?.GameRadioMode != true) return;
        readingGameState = true;
        try {
            // Each read is capped at 2 s and also aborts when the window closes.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            cancellation.CancelAfter(TimeSpan.FromSeconds(2));
            await RefreshGameRouting(cancellation.Token);
        } catch (Exception exception) when (exception is IOException or HttpRequestException
            or OperationCanceledException or JsonException or InvalidDataException or AccessDeniedException) {
            voice?.UpdateGameFrame(null);
            gameStatus.Text = "États serveur indisponibles : radio et micro coupés en attendant la reconnexion.";
        } finally {
            readingGameState = false;
        }
    }

    /// <summary>
    /// Heartbeat check with a 6 s cap; the validating flag stops overlapping checks.
    /// </summary>
    private async Task ValidateSessionAsync() {
        if (validating || closed) return;
        validating = true;
        try {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            cancellation.CancelAfter(TimeSpan.FromSeconds(6));
            await validateSession(cancellation.Token);
        } catch {
            if (!closed) {
                operation?.Cancel();
                ReleaseMicrophone();
                StopGameBridge();
                voice?.StopCall();
                status.Text = "Votre accès NEXUS n'a pas pu être vérifié. Le salon a été quitté. Reconnectez-vous avant de réessayer.";
            }
        } finally {
            validating = false;
        }
    }

    /// <summary>
    /// Creates the voice client on first use with the checkbox effect, and routes its events to the
    /// status lines unless the window has closed.
    /// </summary>
    private DiscordVoiceClient Engine() {
        if (voice == null) {
            voice = new DiscordVoiceClient { Effect = radio.IsChecked == true ? VoiceEffect.Radio : VoiceEffect.Natural };
            voice.StatusChanged += message => { if (!closed) status.Text = message; };
            voice.GuildChannelChanged += id => {
                if (closed) return;
                guildStatus.Text = id == 0 ? "Aucun salon vocal sélectionné dans Discord." : "Salon vocal sélectionné dans Discord · " + id;
            };
        }
        return voice;
    }

    /// <summary>
    /// Runs one action at a time; clicks while busy or after closing are ignored without a message.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action) {
        if (busy || closed) return;
        busy = true;
        install.IsEnabled = false;
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        UpdateState();
        try { await action(operation.Token); }
        catch (OperationCanceledException) {
            if (!closed) status.Text = "Connexion annulée ou délai dépassé. Vous pouvez réessayer.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException
            or InvalidDataException or AccessDeniedException
            or HttpRequestException or JsonException or SEHException or DllNotFoundException
            or BadImageFormatException or EntryPointNotFoundException) {
            // Known error types show their own message; an HttpRequestException without a status
            // code, or a native load failure, gets the generic text.
            if (!closed)
                status.Text = exception is InvalidOperationException or IOException
                        or InvalidDataException or AccessDeniedException
                        or HttpRequestException { StatusCode: not null }
                    ? exception.Message
                    : "Le composant vocal n'a pas pu démarrer ou l'accès est indisponible. Vérifiez le launcher et votre connexion.";
        }
        finally {
            // Always clears the operation and busy flag so later clicks are accepted again.
            operation.Dispose();
            operation = null;
            busy = false;
            if (!closed) { install.IsEnabled = true; UpdateState(); }
        }
    }

    /// <summary>
    /// Ends push-to-talk from any trigger; safe to call repeatedly.
    /// </summary>
    private void ReleaseMicrophone() {
        if (talk.IsMouseCaptured) talk.ReleaseMouseCapture();
        voice?.SetTalking(false);
    }

    /// <summary>
    /// Stops routing refresh, mutes the game frame and detaches the bridge; the shared transport is
    /// only set inactive, not disposed.
    /// </summary>
    private void StopGameBridge() {
        gameStateTimer.Stop();
        currentGameSession = null;
        if (voice?.GameRadioMode == true)
            voice.UpdateGameFrame(null);
        voiceTransport?.Poll(false);
        // Only a bridge that is not the shared transport is disposed here; the shared one is
        // disposed when the window closes.
        if (gameBridge != null && !ReferenceEquals(gameBridge, voiceTransport))
            gameBridge.Dispose();
        gameBridge = null;
        gameStatus.Text = "Pont radio arrêté. Micro coupé.";
    }

    private void UpdateState() {
        var ready = voice?.IsReady == true;
        var inVoice = voice?.IsVoiceConnected == true;
        login.IsEnabled = !busy && !ready;
        join.IsEnabled = !busy && ready && gameBridge == null;
        leave.IsEnabled = voice != null;
        guildJoin.IsEnabled = !busy && ready;
        // Guild leave needs a selected channel id other than 0; with no client, ready is false
        // anyway.
        guildLeave.IsEnabled = !busy && ready && voice?.SelectedGuildChannelId != 0;
        gameRadio.IsEnabled = !busy && ready && gameBridge == null;
        radio.IsEnabled = voice?.GameRadioMode != true;
        install.IsEnabled = canInstall && !busy && gameBridge == null;
        disableModule.IsEnabled = canDisable && !busy;
        // Solo is offered only when no guild channel is selected; with no client the comparison is
        // false and solo stays disabled.
        solo.IsEnabled = !busy && ready && gameBridge == null && voice?.SelectedGuildChannelId == 0;
        leave.Content = busy ? "Annuler la connexion" : "Quitter le salon";
        talk.IsEnabled = inVoice && !busy && gameBridge == null;
        // The participant cap shown is the snapshot maximum in game radio mode and 2 otherwise.
        roster.Text = inVoice ? "Appel connecté · " + voice!.Participants + "/" +
            (voice.GameRadioMode ? VoiceRoutingSnapshot.MaximumPeers : 2) + " participant(s)" : "Aucun appel vocal connecté";
        var callState = inVoice ? 1 : 0;
        if (callState != lastCallState) {
            lastCallState = callState;
            if (inVoice) status.Text = voice!.GameRadioMode
                ? "Appel radio RP connecté. Les échanges restent filtrés par les états reçus du serveur Arma."
                : (gameBridge != null
                    ? "Essai solo connecté. Dans Arma, maintenez la touche TFAR pour vous entendre au casque. Aucun envoi de votre voix aux autres joueurs."
                    : "Appel connecté. Maintenez le bouton pour transmettre ; relâchez-le pour couper le micro.");
        }
    }

    /// <summary>
    /// Returns the main enable flags and whether a bridge and client exist as a boxed tuple for
    /// inspection.
    /// </summary>
    internal object PreviewState() => (
        login.IsEnabled, join.IsEnabled, talk.IsEnabled, leave.IsEnabled, solo.IsEnabled,
        gameBridge != null, voice != null);
}

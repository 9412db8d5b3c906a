/*
 * Drives the launcher's main window. It signs the player in against the community API, loads the
 * mod-pack manifest, synchronizes mods into the chosen folder, starts Arma 3 and opens the voice
 * window. It also polls server status and checks for launcher updates. Most long operations go
 * through Run, which owns the single CancellationTokenSource in work, switches the busy flag
 * through SetBusy and turns the listed exception types into the error panel. Settings are loaded
 * once, shared by every handler and saved after each change, and the ready flag is set only by a
 * successful Synchronize.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Nexus.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read once when the window is built; handlers change this one instance and call
    /// SettingsStore.Save after each change.
    /// </summary>
    private readonly LauncherSettings settings = SettingsStore.Load();
    /// <summary>
    /// Session client whose token is set by Login_Click or Window_Loaded and cleared on access
    /// denial; update checks create their own ApiClient instances instead. Disposed in
    /// Window_Closing.
    /// </summary>
    private readonly ApiClient api = new();
    /// <summary>
    /// Drives RefreshStatus every 30 seconds once Window_Loaded starts it; stopped in
    /// Window_Closing.
    /// </summary>
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Lives in the settings folder, which the constructor creates; Log rotates it once it passes 1
    /// MiB.
    /// </summary>
    private readonly string logFile = Path.Combine(SettingsStore.Folder, "launcher.log");
    /// <summary>
    /// Handed to VoiceWindow by OpenVoiceWindow instead of going through Run, so it does its own
    /// busy check and busy switching, and its exceptions, cancellation included, reach the caller.
    /// The linked source lets either the caller's token or the Cancel button, through work, stop
    /// the sync.
    /// </summary>
    private async Task PrepareRadio(CancellationToken cancellationToken)
    {
        // Refuses to overlap a Run operation or another preparation, since both share work and
        // busy.
        if (busy)
        {
            throw new InvalidOperationException("Une opération est déjà en cours dans le launcher. Terminez-la ou interrompez-la avant de préparer la radio.");
        }

        if (GameLauncher.IsRunning())
        {
            throw new InvalidOperationException("Fermez Arma avant de préparer ses fichiers radio, puis relancez-le avec Jouer dans ce launcher.");
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Publishing the linked source in work lets Cancel_Click and Window_Closing cancel this
        // preparation too.
        work = linked;
        ClearError();
        ShowPlay();
        SetBusy(true);

        try
        {
            // Synchronize reloads the manifest and verifies the mod files before the voice addon
            // is installed into the same folder.
            await Synchronize(linked.Token);
            // Checked again so a cancellation that arrives after synchronization finishes still
            // stops before the install.
            linked.Token.ThrowIfCancellationRequested();
            VoiceAddon.Install(settings.ModsDirectory);
            // Clearing this makes the next Play_Click install the addon and pass addRadio to
            // GameLauncher.Start.
            settings.DisableGameRadio = false;
            SettingsStore.Save(settings);
            PhaseText.Text = "Radio préparée";
            FileText.Text = "Le module est installé et sera chargé avec Jouer. La connexion Discord se fait dans Radio Discord.";
        }
        finally
        {
            // Only work and busy are reset here; the linked source is disposed by its using
            // declaration when the method exits.
            work = null;
            SetBusy(false);
        }
    }
    /// <summary>
    /// Called last in the constructor. The update check is attached to Loaded, so it runs once the
    /// window has loaded.
    /// </summary>
    private void InitializeUpdater()
    {
        LauncherVersionText.Text = "Launcher " + SelfUpdater.DisplayVersion;
        FooterVersionText.Text = "NEXUS Launcher " + SelfUpdater.DisplayVersion;
        Loaded += async (_, _) => await CheckLauncherUpdate();
    }
    /// <summary>
    /// Both buttons are disabled during any operation and during a check; the install button also
    /// needs a release found by the last check.
    /// </summary>
    private void UpdateUpdateButtons()
    {
        UpdateCheckButton.IsEnabled = !busy && !checkingUpdate;
        UpdateLauncherButton.IsEnabled = !busy && !checkingUpdate && availableRelease is not null;
    }
    /// <summary>
    /// Returns at once if an operation or another check is running. A fresh ApiClient with a 12
    /// second limit fetches the release, which is offered only when its version is strictly greater
    /// than the running one. For example, 1.4.0 against 1.3.9 is offered, while 1.3.9 against 1.3.9
    /// reports up to date.
    /// </summary>
    private async Task CheckLauncherUpdate()
    {
        if (busy || checkingUpdate)
        {
            return;
        }

        checkingUpdate = true;
        UpdateUpdateButtons();
        LauncherUpdateText.Text = "Recherche d’une nouvelle version…";
        try
        {
            using var client = new ApiClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var (release, envelope) = await new SelfUpdater(client.Http).CheckAsync(timeout.Token);
            if (Version.Parse(release.Version) > new Version(SelfUpdater.DisplayVersion))
            {
                availableRelease = release;
                availableEnvelope = envelope;
                LauncherUpdateText.Text = "Version " + release.Version + " disponible. " + release.Notes;
            }
            else
            {
                availableRelease = null;
                availableEnvelope = null;
                LauncherUpdateText.Text = "Votre launcher est à jour.";
            }
        }
        catch (Exception exception) when (exception is HttpRequestException
            or IOException or OperationCanceledException or System.Text.Json.JsonException
            or System.Security.Cryptography.CryptographicException)
        {
            // Network, file, timeout, JSON and cryptographic failures clear any earlier offer, so
            // the install button stays disabled.
            availableRelease = null;
            availableEnvelope = null;
            LauncherUpdateText.Text = "Vérification indisponible. Vous pouvez réessayer et continuer à jouer.";
        }
        finally
        {
            // Runs on every exit path, so the Journal button label always reflects whether a
            // release is pending.
            JournalButton.Content = availableRelease is null ? "Mises à jour" : "Mise à jour disponible";
            checkingUpdate = false;
            UpdateUpdateButtons();
        }
    }
    private async void CheckLauncherUpdate_Click(object sender, RoutedEventArgs e) => await CheckLauncherUpdate();
    /// <summary>
    /// Downloads and verifies the update through Run, which supplies the busy state, the cancel
    /// button and the error display. launcherUpdating keeps Run from clearing ready or relabeling
    /// the sync button when this fails. The window closes only after HandOffAsync returns without
    /// throwing, since handoff is set right after it.
    /// </summary>
    private async void UpdateLauncher_Click(object sender, RoutedEventArgs e)
    {
        if (busy || availableRelease is null || availableEnvelope is null)
        {
            return;
        }
        // Stays false when Run catches an exception or a cancellation, which keeps the window
        // open.
        bool handoff = false;
        launcherUpdating = true;
        ShowPlay();
        try
        {
            await Run(async ct =>
            {
                using var client = new ApiClient();
                // A Progress<T> built on the UI thread posts its reports back to that thread, so
                // the lambda can set controls directly. The speed text is cleared instead of
                // keeping a value from an earlier sync.
                Progress<TransferProgress> progress = new(p =>
                {
                    PhaseText.Text = p.Phase;
                    FileText.Text = p.File;
                    TransferBar.Value = p.Percent;
                    PercentText.Text = p.Percent.ToString("0.0") + " %";
                    TransferText.Text = DownloadEngine.FormatBytes(p.Complete) + " / " + DownloadEngine.FormatBytes(p.Total);
                    SpeedText.Text = "";
                });
                // The returned string is passed, together with the same envelope, to HandOffAsync.
                string update = await new SelfUpdater(client.Http).PrepareAsync(availableEnvelope, progress, ct);
                PhaseText.Text = "Mise à jour vérifiée";
                FileText.Text = "Préparation du redémarrage du launcher…";
                await SelfUpdater.HandOffAsync(update, availableEnvelope, ct);
                handoff = true;
            });
        }
        finally
        {
            // Reset in finally so a failed update does not make later Run failures be treated as
            // update failures.
            launcherUpdating = false;
        }
        if (handoff)
        {
            Close();
        }
    }
    /// <summary>
    /// Release and envelope from the last successful check; they are set together and cleared
    /// together.
    /// </summary>
    private LauncherRelease? availableRelease;
    private string? availableEnvelope;
    /// <summary>
    /// Reentry guard for CheckLauncherUpdate, kept apart from busy.
    /// </summary>
    private bool checkingUpdate;
    /// <summary>
    /// True only while UpdateLauncher_Click runs; read by Run's catch blocks.
    /// </summary>
    private bool launcherUpdating;
    /// <summary>
    /// One voice window at a time; set back to null when it closes, so OpenVoiceWindow can build a
    /// new one.
    /// </summary>
    private VoiceWindow? voiceWindow;
    /// <summary>
    /// Null while signed out; set by LoadManifest and cleared on logout or access denial.
    /// </summary>
    private ModManifest? manifest;
    /// <summary>
    /// Cancellation source of the current operation, or null when idle; Cancel_Click and
    /// Window_Closing cancel through it.
    /// </summary>
    private CancellationTokenSource? work;
    /// <summary>
    /// Set by a successful Synchronize. Cleared when the mods folder changes, on logout, on access
    /// denial and on failures outside a launcher update.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set through SetBusy by Run and PrepareRadio; it blocks overlapping operations and the
    /// settings page.
    /// </summary>
    private bool busy;

    public MainWindow()
    {
        InitializeComponent();
        // Creates the settings folder before Log or SettingsStore writes into it.
        Directory.CreateDirectory(SettingsStore.Folder);
        UsernameInput.Text = settings.Username;
        // A stored path that no longer exists is replaced by FindGame's result; it is only shown
        // through UpdatePaths and is not saved here.
        if (!File.Exists(settings.GameExecutable))
        {
            settings.GameExecutable = GameLauncher.FindGame();
        }
        UpdatePaths();
        // The handler is attached now, but the timer starts only in Window_Loaded, after the first
        // refresh.
        statusTimer.Tick += async (_, _) => await RefreshStatus();
        InitializeUpdater();
    }

    /// <summary>
    /// Appends one line stamped with the UTC time in round-trip "O" format. Once the file exceeds
    /// 1,048,576 bytes, it is moved over launcher.log.previous first, so only one earlier file is
    /// kept. An IOException is swallowed so a locked file does not stop the caller.
    /// </summary>
    private void Log(string text)
    {
        try
        {
            if (File.Exists(logFile) && new FileInfo(logFile).Length > 1_048_576)
            {
                File.Move(logFile, logFile + ".previous", true);
            }
            File.AppendAllText(logFile, DateTime.UtcNow.ToString("O") + " " + text + Environment.NewLine);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Every error shown to the user is also written to the log.
    /// </summary>
    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorPanel.Visibility = Visibility.Visible;
        Log(text);
    }

    private void ClearError()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
    }

    private void UpdatePaths()
    {
        GamePathInput.Text = settings.GameExecutable;
        ModsPathInput.Text = settings.ModsDirectory;
        GameSummary.Text = File.Exists(settings.GameExecutable)
            ? "Arma 3 localisé · " + Path.GetFileName(settings.GameExecutable)
            : "Arma 3 à localiser dans les paramètres.";
    }

    /// <summary>
    /// Voice, Sync and Play also need a loaded manifest, and Play needs ready as well. The Cancel
    /// button is visible only while busy.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        VoiceButton.IsEnabled = !value && manifest is not null;
        UpdateUpdateButtons();
        LoginButton.IsEnabled = !value;
        LogoutButton.IsEnabled = !value;
        SyncButton.IsEnabled = !value && manifest is not null;
        PlayButton.IsEnabled = !value && ready && manifest is not null;
        CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Disconnecting closes the voice window, whose Closed handler clears voiceWindow.
    /// </summary>
    private void SetConnected(bool connected)
    {
        VoiceButton.IsEnabled = connected && !busy;
        if (!connected)
        {
            voiceWindow?.Close();
        }
        LoginPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        AccountPanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        AccountName.Text = settings.Username;
        SyncButton.IsEnabled = connected && !busy;
        PlayButton.IsEnabled = connected && ready && !busy;
    }

    /// <summary>
    /// Status is fetched once before the 30 second timer starts. A stored token is reused only
    /// while TokenExpires, in Unix seconds, is later than now: an expiry of 1000 against a current
    /// time of 900 signs in, and 900 against 1000 does not.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Log("NEXUS Launcher " + SelfUpdater.DisplayVersion + " started.");
        await RefreshStatus();
        statusTimer.Start();
        if (settings.TokenExpires > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            string token = SettingsStore.Unseal(settings.ProtectedToken);
            // An empty unsealed token skips the automatic sign-in, so the login panel stays
            // visible.
            if (token != "")
            {
                api.SetToken(token);
                // Loading the manifest tests the restored token within 25 seconds; an
                // AccessDeniedException makes Run wipe the stored token and show the login panel.
                await Run(async ct =>
                {
                    await LoadManifest(ct);
                    SetConnected(true);
                }, TimeSpan.FromSeconds(25));
            }
        }
    }

    /// <summary>
    /// Shows the file count, the total size and at most the first 12 characters of the pack
    /// version: a 40 character version shows 12, a 7 character one shows all 7. It also stores the
    /// username the server returns and saves the settings.
    /// </summary>
    private async Task LoadManifest(CancellationToken ct)
    {
        manifest = await api.ManifestAsync(ct);
        PackSummary.Text = manifest.Files.Count + " fichiers · " + DownloadEngine.FormatBytes(manifest.TotalBytes) + "\nVersion du pack " + manifest.Version[..Math.Min(12, manifest.Version.Length)];
        PhaseText.Text = "Pack prêt à vérifier";
        FileText.Text = "La vérification contrôle les fichiers avant le téléchargement.";
        settings.Username = manifest.User.Username;
        AccountName.Text = settings.Username;
        SettingsStore.Save(settings);
    }

    /// <summary>
    /// Returns at once while busy, so a second click during an operation is ignored. A new source
    /// is stored in work and, when a timeout is given, cancelled after it, so a user cancel and a
    /// timeout both reach the OperationCanceledException branch. Exception types not listed below
    /// propagate to the caller after the finally block runs.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action, TimeSpan? timeout = null)
    {
        if (busy)
        {
            return;
        }
        ClearError();
        work = new CancellationTokenSource();
        if (timeout is not null)
        {
            work.CancelAfter(timeout.Value);
        }
        SetBusy(true);
        try
        {
            await action(work.Token);
        }
        catch (OperationCanceledException)
        {
            PhaseText.Text = "Opération interrompue";
            FileText.Text = "Vous pouvez réessayer. Les téléchargements partiels sont conservés pour la reprise.";
            // During a launcher update the sync button label is left as it is.
            if (!launcherUpdating)
            {
                SyncButton.Content = "Reprendre la vérification";
            }
        }
        catch (AccessDeniedException denied)
        {
            // Access denial is treated as a lost session: the manifest, readiness and stored token
            // are cleared and saved before the login panel is shown.
            manifest = null;
            ready = false;
            settings.ProtectedToken = "";
            settings.TokenExpires = 0;
            SettingsStore.Save(settings);
            api.SetToken("");
            SetConnected(false);
            ShowError(denied.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.Authentication.AuthenticationException or System.ComponentModel.Win32Exception or TimeoutException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            // Failures during a launcher update leave ready unchanged; any other listed failure
            // needs a new sync before Play is enabled.
            if (!launcherUpdating)
            {
                ready = false;
            }
            ShowError(exception.Message);
        }
        finally
        {
            // Cleared before SetBusy(false) enables the buttons again.
            work.Dispose();
            work = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Validation happens before Run, so empty fields show an error without starting an operation.
    /// The username is trimmed and the password is not.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        string username = UsernameInput.Text.Trim();
        string password = PasswordInput.Password;
        if (username == "" || password == "")
        {
            ShowError("Indiquez votre identifiant et votre mot de passe communautaire.");
            return;
        }
        await Run(async ct =>
        {
            LoginResult login = await api.LoginAsync(username, password, ct);
            api.SetToken(login.Token);
            settings.Username = login.User.Username;
            // Only the sealed token is saved to settings; the plain token is held by api, and the
            // password box is cleared after a successful sign-in.
            settings.ProtectedToken = SettingsStore.Seal(login.Token);
            settings.TokenExpires = login.Expires;
            SettingsStore.Save(settings);
            PasswordInput.Clear();
            await LoadManifest(ct);
            SetConnected(true);
        }, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Local token data is cleared only after LogoutAsync succeeds; if the server call fails, Run
    /// shows the error and the session remains.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        await Run(async ct =>
        {
            await api.LogoutAsync(ct);
            settings.ProtectedToken = "";
            settings.TokenExpires = 0;
            SettingsStore.Save(settings);
            manifest = null;
            ready = false;
            SetConnected(false);
            PackSummary.Text = "Connectez-vous pour charger le pack.";
            PhaseText.Text = "Compte déconnecté";
        }, TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Throws an IOException while Arma runs, which Run shows as an error. It reloads the manifest
    /// so the current pack is used, clears ready during the transfer and sets it only after
    /// SynchronizeAsync completes.
    /// </summary>
    private async Task Synchronize(CancellationToken ct)
    {
        if (IsArmaRunning())
        {
            throw new IOException("Fermez Arma 3 avant de mettre à jour les mods. Les téléchargements déjà effectués seront repris.");
        }
        await LoadManifest(ct);
        ready = false;
        Progress<TransferProgress> progress = new(p =>
        {
            PhaseText.Text = p.Phase;
            FileText.Text = p.File;
            TransferBar.Value = p.Percent;
            PercentText.Text = p.Percent.ToString("0.0") + " %";
            TransferText.Text = DownloadEngine.FormatBytes(p.Complete) + " / " + DownloadEngine.FormatBytes(p.Total) + " · " + p.FilesComplete + "/" + p.FilesTotal + " fichiers";
            // Bytes per second are shown in MiB/s: 5,242,880 divided by 1,048,576 gives "5.0
            // Mio/s". A rate of zero leaves the field empty.
            SpeedText.Text = p.BytesPerSecond > 0 ? (p.BytesPerSecond / 1048576).ToString("0.0") + " Mio/s" : "";
        });
        await new DownloadEngine(api.Http, ApiClient.Origin).SynchronizeAsync(manifest!, settings.ModsDirectory, progress, ct);
        ready = true;
        SyncButton.Content = "Vérifier les mises à jour";
        SettingsStore.Save(settings);
        Log("Mod pack verified: " + manifest!.Version);
    }

    /// <summary>
    /// Checks both process names. Every Process object returned is disposed in finally, including
    /// when the method returns true.
    /// </summary>
    private static bool IsArmaRunning()
    {
        string[] names = { "arma3_x64", "arma3" };
        foreach (string name in names)
        {
            Process[] processes = Process.GetProcessesByName(name);
            try
            {
                if (processes.Length > 0)
                {
                    return true;
                }
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Synchronize matches Run's action signature and is passed to it directly.
    /// </summary>
    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        ShowPlay();
        await Run(Synchronize);
    }

    /// <summary>
    /// A missing executable opens the settings page without starting Run. Inside Run the steps are
    /// a running-game check, a sync, an optional radio addon install, the game start and then the
    /// voice window.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(settings.GameExecutable))
        {
            ShowError("Choisissez d’abord votre client Arma 3 dans les paramètres.");
            ShowSection(SettingsPanel, "Paramètres");
            return;
        }
        await Run(async ct =>
        {
            if (GameLauncher.IsRunning())
            {
                throw new IOException("Fermez Arma avant de synchroniser les mods et de rejoindre NEXUS.");
            }
            await Synchronize(ct);
            ct.ThrowIfCancellationRequested();
            // Follows DisableGameRadio, which PrepareRadio clears and the opt-out callback in
            // OpenVoiceWindow sets.
            bool addRadio = !settings.DisableGameRadio;
            if (addRadio)
            {
                VoiceAddon.Install(settings.ModsDirectory);
            }
            GameLauncher.Start(settings.GameExecutable, settings.ModsDirectory, manifest!, addRadio);
            if (addRadio)
            {
                OpenVoiceWindow();
            }
            PhaseText.Text = "Lancement demandé à Arma 3";
            FileText.Text = "Steam peut demander votre connexion. L’admission en jeu dépend du serveur.";
            Log("Game launch requested.");
        });
    }

    /// <summary>
    /// Makes exactly one of the three panels visible and puts its title in the window caption.
    /// </summary>
    private void ShowSection(FrameworkElement section, string title)
    {
        foreach (FrameworkElement panel in new FrameworkElement[] { PlayPanel, SettingsPanel, JournalPanel })
        {
            panel.Visibility = ReferenceEquals(panel, section) ? Visibility.Visible : Visibility.Collapsed;
        }
        Title = "NEXUS Life · " + title;
    }

    private void Journal_Click(object sender, RoutedEventArgs e) => ShowSection(JournalPanel, "Mises à jour");
    /// <summary>
    /// Only signals the token; Run's catch block updates the texts.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => work?.Cancel();
    private void ShowPlay() => ShowSection(PlayPanel, "Accueil");
    private void ShowPlay_Click(object sender, RoutedEventArgs e) => ShowPlay();

    /// <summary>
    /// Blocked while busy, since a running operation may be using the current folders.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            ShowError("Interrompez l’opération en cours avant de changer les dossiers.");
            return;
        }
        ShowSection(SettingsPanel, "Paramètres");
        UpdatePaths();
    }

    /// <summary>
    /// The filter allows only the two Arma executable names; the chosen path is saved at once.
    /// </summary>
    private void ChooseGame_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choisir le client Arma 3 installé par Steam",
            Filter = "Client Arma 3|arma3_x64.exe;arma3.exe",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) is true)
        {
            settings.GameExecutable = dialog.FileName;
            SettingsStore.Save(settings);
            UpdatePaths();
        }
    }

    /// <summary>
    /// A new folder has not been synchronized yet, so ready is cleared and Play is disabled until
    /// the next successful sync.
    /// </summary>
    private void ChooseMods_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choisir un dossier vide pour les mods NEXUS" };
        if (dialog.ShowDialog(this) is true)
        {
            settings.ModsDirectory = dialog.FolderName;
            ready = false;
            SettingsStore.Save(settings);
            UpdatePaths();
            PlayButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Pages are resolved against ApiClient.Origin and opened through the shell, which uses the
    /// default browser.
    /// </summary>
    private static void OpenUrl(string page)
    {
        Process.Start(new ProcessStartInfo(new Uri(ApiClient.Origin, page).AbsoluteUri) { UseShellExecute = true });
    }
    private void Community_Click(object sender, RoutedEventArgs e) => OpenUrl("");
    private void Forum_Click(object sender, RoutedEventArgs e) => OpenUrl("?page=forum");
    private void Support_Click(object sender, RoutedEventArgs e) => OpenUrl("?page=support");
    /// <summary>
    /// Opens the settings folder, which also holds the log files, in the shell.
    /// </summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo(SettingsStore.Folder) { UseShellExecute = true });

    /// <summary>
    /// Collects only the version, OS, server, phase and last error; any clipboard failure is shown
    /// as an error.
    /// </summary>
    private void CopyDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(
                "NEXUS Launcher " + SelfUpdater.DisplayVersion + "\n" +
                "Windows : " + Environment.OSVersion.Version + "\n" +
                "Serveur : " + ApiClient.Origin + "\n" +
                "État : " + PhaseText.Text + "\n" +
                "Dernier message : " + ErrorText.Text + "\n" +
                "Aucun mot de passe ni jeton inclus.");
            PhaseText.Text = "Diagnostic copié";
        }
        catch
        {
            ShowError("Le presse-papiers n’est pas disponible. Consultez les diagnostics locaux.");
        }
    }

    /// <summary>
    /// Allows 5 seconds. Any failure, such as a timeout, bad JSON or a missing property, shows the
    /// unavailable text. When online, the status reads players over capacity, for example 12/64.
    /// </summary>
    private async Task RefreshStatus()
    {
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using HttpResponseMessage response = await api.Http.GetAsync("server-status", cancel.Token);
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel.Token));
            bool online = document.RootElement.GetProperty("online").GetBoolean();
            ServerStatus.Text = online
                ? "Fishers Island · " + document.RootElement.GetProperty("players").GetInt32() + "/" + document.RootElement.GetProperty("maxPlayers").GetInt32()
                : "Serveur indisponible";
        }
        catch
        {
            ServerStatus.Text = "État du jeu indisponible";
        }
    }

    /// <summary>
    /// Asks for confirmation only while busy, and any answer but Yes keeps the window open.
    /// Otherwise it cancels work, closes the voice window, stops the timer and disposes api.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (busy && MessageBox.Show(this, "Un transfert est en cours. Les fichiers partiels seront conservés. Interrompre et fermer ?", "NEXUS Launcher", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        work?.Cancel();
        voiceWindow?.Close();
        statusTimer.Stop();
        api.Dispose();
    }

    /// <summary>
    /// Needs a loaded manifest, then reloads it within 20 seconds so the session is checked before
    /// the window opens.
    /// </summary>
    private async void Voice_Click(object sender, RoutedEventArgs e)
    {
        if (manifest is null)
        {
            ShowError("Connectez-vous à NEXUS avant d'ouvrir l'essai vocal.");
            return;
        }
        await Run(async cancel =>
        {
            await LoadManifest(cancel);
            OpenVoiceWindow();
        }, TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Reuses an open window. Otherwise it builds one with a manifest reload, PrepareRadio, an
    /// opt-out that sets and saves DisableGameRadio, and the api voice methods.
    /// </summary>
    private void OpenVoiceWindow()
    {
        if (voiceWindow is null)
        {
            voiceWindow = new VoiceWindow(
                this,
                async cancel => await api.ManifestAsync(cancel),
                PrepareRadio,
                () =>
                {
                    settings.DisableGameRadio = true;
                    SettingsStore.Save(settings);
                },
                api.VoiceConfigurationAsync,
                api.BindVoiceAsync,
                api.StartVoiceSessionAsync,
                api.VoiceStateAsync);
            // Clearing the field on Closed lets the next call build a new window.
            voiceWindow.Closed += (_, _) => voiceWindow = null;
        }
        voiceWindow.Show();
        voiceWindow.Activate();
    }
}

/*
 * Downloads a signed release announcement, checks its RSA signature and fields, and fetches the
 * announced executable with resume support. It then hands the executable to a copy of the running
 * launcher, which swaps it into place. CheckAsync, PrepareAsync and ApplyAsync each run Validate
 * on the raw envelope string, so the signed text itself is what travels between stages.
 * HandOffAsync copies the current executable as a helper, writes a JSON plan beside the package,
 * starts the helper with --apply-update and the plan path, and waits for a ".ready" marker.
 * ApplyAsync rechecks everything, waits for the launcher to exit, replaces it with a backup, runs
 * a health check and rolls back on failure. It records the outcome in last-update.json under Root.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nexus.Launcher;

public sealed class SelfUpdater
{
  /// <summary>
  /// Upper bound for the announced Size: 256 MiB, which is 268,435,456 bytes. Validate also
  /// requires at least 1024 bytes.
  /// </summary>
  private const long MaximumSize = 256 * 1024 * 1024;
  private readonly HttpClient http;
  private readonly string publicKey;
  private readonly Version current;
  private readonly Uri origin;
  /// <summary>
  /// Falls back to 1.1.0 when the assembly carries no version.
  /// </summary>
  public static Version CurrentVersion => typeof(SelfUpdater).Assembly.GetName().Version ?? new Version(1, 1, 0);
  public static string DisplayVersion => CurrentVersion.ToString(3);
  /// <summary>
  /// Staged packages, plans, lock files and last-update.json are all kept under this folder, and
  /// ApplyAsync refuses plans outside it.
  /// </summary>
  public static string Root => Path.Combine(SettingsStore.Folder, "Updates");
  /// <summary>
  /// Each null argument falls back to the embedded key, the assembly version or ApiClient.Origin.
  /// </summary>
  public SelfUpdater(HttpClient client, string? key = null, Version? version = null, Uri? server = null) { http = client; publicKey = key ?? PublicKey(); current = version ?? CurrentVersion; origin = server ?? ApiClient.Origin; }
  /// <summary>
  /// Reads the PEM public key embedded in the assembly and throws IOException when the resource is
  /// missing.
  /// </summary>
  public static string PublicKey() { using var resource = typeof(SelfUpdater).Assembly.GetManifestResourceStream("Nexus.Launcher.Assets.update-public.pem") ?? throw new IOException("Clé de mise à jour absente."); using var reader = new StreamReader(resource); return reader.ReadToEnd(); }
  /// <summary>
  /// Verifies an RSA PKCS#1 v1.5 SHA-256 signature over the decoded payload bytes. It then
  /// deserializes the release from those same signed bytes, so no field outside the signature is
  /// used. Every failure surfaces as IOException.
  /// </summary>
  public static LauncherRelease Validate(string envelope, string publicKey, Version current, Uri origin)
  {
    // Caps the envelope at 32 KiB of characters before parsing; CheckAsync enforces the same cap
    // in bytes.
    if (envelope.Length > 32 * 1024) throw new IOException("Annonce de mise à jour trop volumineuse.");
    var signed = JsonSerializer.Deserialize<SignedRelease>(envelope, ApiClient.Json) ?? throw new IOException("Annonce de mise à jour vide.");
    if (signed.Payload is null || signed.Signature is null) throw new IOException("Signature de mise à jour absente.");
    byte[] payload, signature;
    // Base64 errors become IOException, so callers only need to handle one exception type.
    try { payload = Convert.FromBase64String(signed.Payload); signature = Convert.FromBase64String(signed.Signature); }
    catch (FormatException) { throw new IOException("Signature de mise à jour invalide."); }
    using var rsa = RSA.Create();
    rsa.ImportFromPem(publicKey);
    if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new IOException("La signature de cette mise à jour ne peut pas être vérifiée.");
    var release = JsonSerializer.Deserialize<LauncherRelease>(payload, ApiClient.Json) ?? throw new IOException("Version annoncée invalide.");
    // Version must be three numbers of one to four digits, such as "2.10.3". Sha256 must be
    // lowercase hex, matching what HashAsync returns. Size must fall between 1024 and MaximumSize,
    // and Notes may hold at most 2000 characters.
    if (release.Version is null || !Regex.IsMatch(release.Version, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$") || !Version.TryParse(release.Version, out var version) || version.Build < 0 || release.Size is < 1024 or > MaximumSize || release.Sha256 is null || !Regex.IsMatch(release.Sha256, "^[a-f0-9]{64}$") || release.Notes is null || release.Notes.Length > 2000) throw new IOException("Les informations de mise à jour sont incomplètes.");
    // The URL must be https with the same host and port as origin, and have no user info, query or
    // fragment. Its path must name this exact version, so version 2.10.3 requires
    // /assets/NEXUS-Launcher-win-x64-2.10.3.exe.
    if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var url) || url.Scheme != "https" || url.Authority != origin.Authority || url.UserInfo != "" || url.Query != "" || url.Fragment != "" || url.AbsolutePath != $"/assets/NEXUS-Launcher-win-x64-{release.Version}.exe") throw new IOException("La destination de mise à jour n’est pas autorisée.");
    if (version < new Version(current.Major, current.Minor, Math.Max(0, current.Build))) throw new IOException("Cette annonce propose une ancienne version du launcher.");
    return release;
  }
  /// <summary>
  /// Returns the raw envelope alongside the parsed release, because PrepareAsync and HandOffAsync
  /// take the envelope.
  /// </summary>
  public async Task<(LauncherRelease Release, string Envelope)> CheckAsync(CancellationToken ct)
  {
    using var response = await http.GetAsync("assets/launcher-update.json", HttpCompletionOption.ResponseHeadersRead, ct);
    response.EnsureSuccessStatusCode();
    // A declared length over the cap fails early. The loop below still counts bytes, because the
    // header may be missing or wrong.
    if (response.Content.Headers.ContentLength is > 32 * 1024) throw new IOException("Annonce de mise à jour trop volumineuse.");
    using var input = await response.Content.ReadAsStreamAsync(ct);
    using var output = new MemoryStream();
    var buffer = new byte[4096];
    int read;
    while ((read = await input.ReadAsync(buffer, ct)) > 0)
    {
      // Stops as soon as the total would pass 32768 bytes, so an oversized body is never fully
      // buffered.
      if (output.Length + read > 32 * 1024) throw new IOException("Annonce de mise à jour trop volumineuse.");
      await output.WriteAsync(buffer.AsMemory(0, read), ct);
    }
    var envelope = Encoding.UTF8.GetString(output.ToArray());
    return (Validate(envelope, publicKey, current, origin), envelope);
  }
  /// <summary>
  /// Walks from the full path up through every ancestor and throws if any existing one has the
  /// ReparsePoint attribute, as symbolic links and junctions do. Missing entries are skipped, so it
  /// can run before a folder is created.
  /// </summary>
  public static void NoLinks(string path) { for (var directory = Path.GetFullPath(path); !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory)) if ((File.Exists(directory) || Directory.Exists(directory)) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Un chemin de mise à jour utilise une redirection de dossier."); }
  public static async Task<string> HashAsync(string path, CancellationToken ct)
  {
    await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
    var bytes = await SHA256.HashDataAsync(input, ct);
    // Lowercase hex lets the result be compared directly with Sha256 strings validated as
    // [a-f0-9].
    return Convert.ToHexString(bytes).ToLowerInvariant();
  }
  public static void VerifyExecutable(string file, LauncherRelease release)
  {
    var info = FileVersionInfo.GetVersionInfo(file);
    // Any "+suffix" is stripped from ProductVersion, and only Major, Minor and Build are compared,
    // so "2.10.3+ci" matches release 2.10.3.
    if (info.ProductName != "NEXUS Launcher" || !Version.TryParse(info.ProductVersion?.Split('+')[0], out var found) || found.Major != Version.Parse(release.Version!).Major || found.Minor != Version.Parse(release.Version!).Minor || found.Build != Version.Parse(release.Version!).Build) throw new IOException("Le fichier reçu n’est pas la version annoncée du launcher.");
  }
  /// <summary>
  /// Returns the path of a verified package, either reusing a finished one or resuming a ".part"
  /// download. After the final move it saves the envelope as release.json.
  /// </summary>
  public async Task<string> PrepareAsync(string envelope, IProgress<TransferProgress> progress, CancellationToken ct)
  {
    var release = Validate(envelope, publicKey, current, origin);
    // Stricter than Validate: a release equal to the running version is rejected here.
    if (Version.Parse(release.Version!) <= new Version(current.Major, current.Minor, Math.Max(0, current.Build))) throw new IOException("Cette version est déjà installée.");
    // The folder name pairs the version with the first 12 hex characters of the hash, so the same
    // version with different content gets its own folder.
    var folder = Path.Combine(Root, $"{release.Version}-{release.Sha256![..12]}");
    NoLinks(folder);
    Directory.CreateDirectory(folder);
    var package = Path.Combine(folder, "Nexus.Launcher.new.exe");
    NoLinks(package);
    // An existing package is rehashed and checked before reuse, and progress is reported as
    // already complete.
    if (File.Exists(package) && new FileInfo(package).Length == release.Size && await HashAsync(package, ct) == release.Sha256) { VerifyExecutable(package, release); progress.Report(new("Mise à jour déjà téléchargée", $"Version {release.Version}", release.Size, release.Size, 1, 1, 0)); return package; }
    var partial = package + ".part";
    NoLinks(partial);
    var alreadyDownloaded = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
    // A partial file larger than announced cannot be resumed, so it is moved aside under a random
    // name and the download restarts at zero.
    if (alreadyDownloaded > release.Size) { File.Move(partial, partial + ".invalid-" + Guid.NewGuid().ToString("N")); alreadyDownloaded = 0; }
    // When the partial already equals Size, no request is sent and the checks after this block
    // decide.
    if (alreadyDownloaded < release.Size)
    {
    using var request = new HttpRequestMessage(HttpMethod.Get, release.Url);
    // Requests from the current length to the end; for example, 4096 bytes on disk sends
    // "bytes=4096-".
    if (alreadyDownloaded > 0) request.Headers.Range = new(alreadyDownloaded, null);
    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    response.EnsureSuccessStatusCode();
    // A 200 means the server ignored the range and sent the whole file, so the partial is
    // recreated from scratch below.
    if (response.StatusCode == System.Net.HttpStatusCode.OK) alreadyDownloaded = 0;
    else if (response.StatusCode != System.Net.HttpStatusCode.PartialContent || response.Content.Headers.ContentRange is not { From: var from, Length: var length, To: var to } || from != alreadyDownloaded || length != release.Size || to != release.Size - 1) throw new IOException("La reprise de la mise à jour est invalide.");
    // A present Content-Length must equal the remaining bytes: 10000 - 4096 = 5904 in that
    // example, or the full size after a 200.
    if (response.Content.Headers.ContentLength is { } piece && piece != release.Size - alreadyDownloaded) throw new IOException("La taille de la mise à jour est incohérente.");
    await using var input = await response.Content.ReadAsStreamAsync(ct);
    await using var output = new FileStream(partial, alreadyDownloaded == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 65536, true);
    var buffer = new byte[65536];
    var total = alreadyDownloaded;
    int read;
    while ((read = await input.ReadAsync(buffer, ct)) > 0)
    {
      // Rejects a body that runs past the announced size, whatever the headers said.
      if (total + read > release.Size) throw new IOException("La mise à jour dépasse sa taille annoncée.");
      await output.WriteAsync(buffer.AsMemory(0, read), ct);
      total += read;
      progress.Report(new("Téléchargement du launcher", $"Version {release.Version}", total, release.Size, 0, 1, 0));
    }
    await output.FlushAsync(ct);
    }
    // Catches interrupted streams; the .part file stays for a later resume.
    if (!File.Exists(partial) || new FileInfo(partial).Length != release.Size) throw new IOException("La mise à jour est incomplète. Vous pouvez reprendre le téléchargement.");
    // A corrupt partial is moved aside so the next attempt starts over.
    if (await HashAsync(partial, ct) != release.Sha256) { File.Move(partial, partial + ".invalid-" + Guid.NewGuid().ToString("N")); throw new IOException("La mise à jour est endommagée. Réessayez pour la télécharger à nouveau."); }
    // Checked while still a .part, before it becomes the package.
    VerifyExecutable(partial, release);
    NoLinks(package);
    File.Move(partial, package, true);
    await File.WriteAllTextAsync(Path.Combine(folder, "release.json"), envelope, ct);
    return package;
  }
  /// <summary>
  /// After this returns, ApplyAsync in the helper waits up to 60 seconds for this process to exit.
  /// </summary>
  public static async Task HandOffAsync(string package, string envelope, CancellationToken ct)
  {
    var target = Environment.ProcessPath ?? throw new IOException("Le chemin du launcher est inconnu.");
    NoLinks(target);
    var probe = Path.Combine(Path.GetDirectoryName(target)!, ".nexus-write-" + Guid.NewGuid().ToString("N"));
    // Creating and deleting a probe file proves the launcher's folder is writable before anything
    // is staged.
    try { using (File.Create(probe)) { } File.Delete(probe); }
    catch (UnauthorizedAccessException) { throw new IOException("Déplacez le launcher dans un dossier de votre compte Windows pour permettre sa mise à jour."); }
    var stage = Path.GetDirectoryName(package)!;
    var helper = Path.Combine(stage, "Nexus.UpdateHelper.exe");
    // Running the helper from a copy leaves the target file free to be replaced.
    File.Copy(target, helper, true);
    // The recorded hash of the current launcher lets ApplyAsync detect whether the target changed
    // before replacement.
    var plan = new UpdatePlan(target, await HashAsync(target, ct), package, envelope, Environment.ProcessId, true);
    var planPath = Path.Combine(stage, "plan-" + Guid.NewGuid().ToString("N") + ".json");
    await File.WriteAllTextAsync(planPath, JsonSerializer.Serialize(plan, ApiClient.Json), ct);
    var info = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = stage };
    info.ArgumentList.Add("--apply-update"); info.ArgumentList.Add(planPath);
    using var worker = Process.Start(info) ?? throw new IOException("L’assistant de mise à jour n’a pas démarré.");
    using var ready = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // Waits at most 12 seconds for the marker, and also stops early if ct is cancelled.
    ready.CancelAfter(TimeSpan.FromSeconds(12));
    try
    {
      while (!File.Exists(planPath + ".ready"))
      {
        // A helper that exits before writing the marker has failed one of its checks.
        if (worker.HasExited) throw new IOException("L’assistant n’a pas pu vérifier la mise à jour. Votre version est conservée.");
        await Task.Delay(100, ready.Token);
      }
    }
    catch (OperationCanceledException)
    {
      // The .cancel marker makes a helper that has already passed ready return 2 without replacing
      // anything. CancellationToken.None is used because ct may already be cancelled.
      await File.WriteAllTextAsync(planPath + ".cancel", "cancel", CancellationToken.None);
      throw;
    }
  }
  /// <summary>
  /// Appending the separator stops a sibling such as "Updates2" from matching "Updates"; letter
  /// case is ignored.
  /// </summary>
  private static bool Inside(string file, string folder) => Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// Returns 0 when installed, 1 when failed with the old version kept, 2 when cancelled by the
  /// launcher, and 3 when the restore itself failed. The listed exception types become a status
  /// file instead of escaping.
  /// </summary>
  public static async Task<int> ApplyAsync(string planPath)
  {
    // The catch block uses these flags: replaced decides whether to roll back, and parentExited
    // decides whether to relaunch.
    UpdatePlan? plan = null; string? backup = null; string? candidate = null; bool replaced = false, parentExited = false;
    FileStream? gate = null;
    try
    {
      NoLinks(planPath);
      if (!Inside(planPath, Root) || new FileInfo(planPath).Length > 64 * 1024) throw new IOException("Plan hors du dossier de mise à jour.");
      plan = JsonSerializer.Deserialize<UpdatePlan>(await File.ReadAllTextAsync(planPath), ApiClient.Json) ?? throw new IOException("Plan vide.");
      var stage = Path.GetDirectoryName(planPath)!;
      if (string.IsNullOrWhiteSpace(plan.Target) || string.IsNullOrWhiteSpace(plan.Package) || string.IsNullOrWhiteSpace(plan.Envelope) || plan.OriginalSha256 is null || !Regex.IsMatch(plan.OriginalSha256, "^[a-f0-9]{64}$") || plan.ParentId < 0) throw new IOException("Plan incomplet.");
      NoLinks(plan.Target); NoLinks(plan.Package);
      // The package must sit inside the plan's folder, and the target must be an .exe outside it.
      if (!Inside(plan.Package, stage) || !plan.Target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Inside(plan.Target, stage)) throw new IOException("Destination de mise à jour invalide.");
      // Validates again with the helper's own embedded key, version and origin.
      var release = Validate(plan.Envelope, PublicKey(), CurrentVersion, ApiClient.Origin);
      if (Version.Parse(release.Version!) <= new Version(DisplayVersion)) throw new IOException("Version déjà installée.");
      // Passes when either the helper's own file or the target hashes to the recorded value.
      if (await HashAsync(Environment.ProcessPath ?? throw new IOException("Assistant introuvable."), CancellationToken.None) != plan.OriginalSha256 && await HashAsync(plan.Target, CancellationToken.None) != plan.OriginalSha256) throw new IOException("Le launcher d’origine a changé.");
      if (new FileInfo(plan.Package).Length != release.Size || await HashAsync(plan.Package, CancellationToken.None) != release.Sha256) throw new IOException("Fichier de mise à jour altéré.");
      VerifyExecutable(plan.Package, release);
      // Two helpers for the same target path, in any letter case, derive the same lock file name
      // and exclude each other. Unlike a Mutex, the open file may be closed from whichever thread
      // the awaits below resume on, and the system releases it if the helper dies.
      try { gate = new FileStream(Path.Combine(Root, "NEXUS-Update-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plan.Target.ToUpperInvariant()))).Substring(0, 24) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
      catch (IOException) { throw new IOException("Une autre mise à jour est en cours."); }
      // Written only after every check and the lock have succeeded; HandOffAsync waits for this
      // file.
      await File.WriteAllTextAsync(planPath + ".ready", "ready");
      if (plan.ParentId > 0)
      {
        try
        {
          using var parent = Process.GetProcessById(plan.ParentId);
          // Confirms the process ID still belongs to the target executable.
          if (!string.Equals(parent.MainModule?.FileName, plan.Target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Le processus du launcher a changé.");
          using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
          // After 60 seconds this throws OperationCanceledException, which the outer catch treats
          // as a failure.
          await parent.WaitForExitAsync(cancel.Token);
        }
        catch (ArgumentException) { }
      }
      parentExited = true;
      // The launcher stopped waiting for ready, so the helper leaves the target untouched.
      if (File.Exists(planPath + ".cancel")) return 2;
      // Hashes the target again after the launcher exits, in case the file changed in the
      // meantime.
      if (await HashAsync(plan.Target, CancellationToken.None) != plan.OriginalSha256) throw new IOException("Le launcher a changé pendant la fermeture.");
      candidate = plan.Target + ".nexus-new-" + Guid.NewGuid().ToString("N");
      File.Copy(plan.Package, candidate);
      if (await HashAsync(candidate, CancellationToken.None) != release.Sha256) throw new IOException("Copie de mise à jour invalide.");
      // The timestamp and GUID make the backup name unique, and the name is written into the
      // status.
      backup = plan.Target + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N") + ".backup";
      // Swaps the candidate into the target and moves the old target to the backup in one call.
      File.Replace(candidate, plan.Target, backup);
      replaced = true;
      var info = new ProcessStartInfo(plan.Target) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(plan.Target) };
      // The new executable must exit with code 0 within 30 seconds.
      info.ArgumentList.Add("--update-health-check");
      using var health = Process.Start(info) ?? throw new IOException("La nouvelle version ne démarre pas.");
      using var healthTimer = new CancellationTokenSource(TimeSpan.FromSeconds(30));
      try { await health.WaitForExitAsync(healthTimer.Token); }
      catch (OperationCanceledException) { if (!health.HasExited) { health.Kill(); await health.WaitForExitAsync(CancellationToken.None); } throw new IOException("Le contrôle de démarrage a expiré."); }
      if (health.ExitCode != 0) throw new IOException("La nouvelle version n’a pas passé son contrôle de démarrage.");
      await WriteStatus(new("installed", $"Launcher mis à jour vers {release.Version}.", backup));
      // Started through the shell, and its result is not awaited.
      if (plan.OpenWindow) Process.Start(new ProcessStartInfo(plan.Target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(plan.Target) });
      return 0;
    }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or CryptographicException or OperationCanceledException or System.ComponentModel.Win32Exception or InvalidOperationException)
    {
      // Rolls back only if the target was actually replaced: the backup goes back, and the
      // rejected version is kept as a .failed- file.
      if (replaced && backup is not null && plan is not null)
      {
        try { File.Replace(backup, plan.Target, plan.Target + ".failed-" + Guid.NewGuid().ToString("N") + ".backup"); }
        catch { await WriteStatus(new("failed", "La restauration n’a pas abouti. Votre sauvegarde est conservée.", backup)); return 3; }
      }
      await WriteStatus(new("failed", "La mise à jour n’a pas abouti. La version précédente est conservée.", backup));
      // Relaunches whatever now sits at the target, but only once the old process has exited.
      // Errors are ignored, because the status is already written.
      if (parentExited && plan?.OpenWindow == true && File.Exists(plan.Target)) { try { Process.Start(new ProcessStartInfo(plan.Target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(plan.Target) }); } catch { } }
      return 1;
    }
    finally { gate?.Dispose(); }
  }
  /// <summary>
  /// Overwrites last-update.json and swallows write errors, so reporting never changes ApplyAsync's
  /// return code.
  /// </summary>
  private static async Task WriteStatus(UpdateStatus status)
  {
    try { Directory.CreateDirectory(Root); await File.WriteAllTextAsync(Path.Combine(Root, "last-update.json"), JsonSerializer.Serialize(status, ApiClient.Json)); }
    catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
}

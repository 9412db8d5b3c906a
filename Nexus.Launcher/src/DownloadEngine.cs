/*
 * Brings a mod folder in line with a server manifest: it checks the manifest, hashes files already
 * on disk, downloads only missing or wrong files into hash-suffixed partial files and resumes them
 * with HTTP Range requests. Each download is checked by SHA-256 before it is moved over the
 * destination. Files from the previous install record that left the pack are moved aside, and the
 * new record is then written. SafePath and RejectLink guard every path built from manifest data.
 * SynchronizeAsync runs these phases strictly in order: verify, space check, download, retire,
 * record.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Nexus.Launcher;

/// <summary>
/// The origin is used only to limit download URLs to its scheme, host and port; the HttpClient
/// sends every download request.
/// </summary>
public sealed class DownloadEngine(HttpClient http, Uri origin)
{
    /// <summary>
    /// Allowlist of top-level mod folders, matched case-insensitively, for both the first path
    /// segment in SafePath and every entry of manifest.Mods.
    /// </summary>
    private static readonly HashSet<string> AllowedMods = new(StringComparer.OrdinalIgnoreCase)
    {
        "@CBA_A3", "@task_force_radio", "@A3PL", "@NEXUS_Compat", "@N3PL_DiscordSolo", VoiceAddon.Mod
    };

    public static string SafePath(string root, string relative)
    {
        // Paths must use forward slashes only, so backslashes, drive or stream colons, a leading
        // slash and control characters are refused up front.
        if (string.IsNullOrWhiteSpace(relative) || relative.Length > 230 || relative.Contains('\\')
            || relative.Contains(':') || relative.Contains(';') || relative.StartsWith('/')
            || relative.Any(char.IsControl))
            throw new IOException("Chemin de mod refusé.");
        var parts = relative.Split('/');
        // Needs a mod folder plus at least one entry below it, so "@CBA_A3" alone fails, and
        // "@CBA_A3/../x" fails on "..". Trailing dots or spaces and names like "NUL.txt" are
        // refused because Windows treats them specially.
        if (parts.Length < 2 || !AllowedMods.Contains(parts[0]) || parts.Any(p => p is "" or "." or ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || p.EndsWith('.') || p.EndsWith(' ') || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)))
            throw new IOException("Chemin de mod non autorisé.");
        // The trailing separator keeps the prefix check below from accepting a sibling folder,
        // e.g. root "mods" versus "mods2".
        var base_ = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(base_, Path.Combine(parts)));
        if (!full.StartsWith(base_, StringComparison.OrdinalIgnoreCase)) throw new IOException("Le fichier sort du dossier de mods.");
        // Walks each existing prefix from the root down to the file so that a junction or symlink
        // anywhere on the chain is refused; components that do not exist yet pass.
        var current = base_.TrimEnd(Path.DirectorySeparatorChar);
        RejectLink(current);
        foreach (var part in parts) { current = Path.Combine(current, part); RejectLink(current); }
        return full;
    }
    /// <summary>
    /// Only entries that already exist are checked; a missing path passes silently.
    /// </summary>
    private static void RejectLink(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path))
            && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Les liens et jonctions ne sont pas autorisés dans le dossier de mods.");
    }

    /// <summary>
    /// The low 16 bits of HResult carry the Win32 error code.
    /// </summary>
    private static bool IsFileBusy(IOException error)
    {
        var code = error.HResult & 0xffff;
        return code is 32 or 33; // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION
    }

    /// <summary>
    /// Moves a verified staged file over the target, overwriting it. Sharing or lock violations are
    /// retried with 250, 500 and 750 ms waits, giving four tries in all. A fourth busy failure or
    /// an access refusal becomes a user-facing IOException, and the staged file stays on disk.
    /// </summary>
    private static async Task ReplaceVerifiedAsync(string staged, string target, string displayPath, CancellationToken token)
    {
        try
        {
            // Security definitions or launchers may briefly inspect the file.
            for (var attempt = 0; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // Rechecked on every attempt because the folders can change during the waits.
                RejectLink(staged); RejectLink(target);
                FileAttributes? clearedAttributes = null;
                try
                {
                    // Windows can report framework/game mods as read-only. Clear
                    // it only once the staged file is verified; restore the
                    // destination attribute if the move is rejected.
                    if (File.Exists(target))
                    {
                        var attributes = File.GetAttributes(target);
                        if ((attributes & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
                            clearedAttributes = attributes;
                        }
                    }
                    try
                    {
                        // Reaching break ends the retry loop; any exception skips it.
                        File.Move(staged, target, true);
                        break;
                    }
                    catch
                    {
                        // Preserve the hash-named staging file for a retry.
                        if (clearedAttributes is { } attributes) File.SetAttributes(target, attributes);
                        // Rethrown so the filter below decides between another attempt and giving
                        // up.
                        throw;
                    }
                }
                catch (IOException error) when (IsFileBusy(error) && attempt < 3)
                {
                    // The wait honours cancellation, which then surfaces as
                    // OperationCanceledException rather than the busy message.
                    await Task.Delay(250 * (attempt + 1), token);
                }
            }
        }
        catch (IOException error) when (IsFileBusy(error))
        {
            throw new IOException(
                $"Le fichier {displayPath} est utilisé. Fermez Arma 3 et tout programme qui utilise ce fichier, puis relancez la vérification. Le fichier téléchargé est conservé.",
                error);
        }
        catch (UnauthorizedAccessException error)
        {
            throw new IOException(
                $"Windows refuse le remplacement de {displayPath}. Fermez Arma 3 et vérifiez que votre compte peut modifier le dossier des mods. Le fichier téléchargé est conservé.",
                error);
        }
    }

    /// <summary>
    /// Returns false for a missing file or a size mismatch without reading it, so only files of the
    /// right size are hashed. The comparison ignores case because ToHexString yields uppercase.
    /// </summary>
    public static async Task<bool> MatchesAsync(string file, ModFile item, CancellationToken token)
    {
        if (!File.Exists(file) || new FileInfo(file).Length != item.Size) return false;
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        var hash = await SHA256.HashDataAsync(input, token);
        return Convert.ToHexString(hash).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public async Task SynchronizeAsync(ModManifest manifest, string root, IProgress<TransferProgress> progress, CancellationToken token)
    {
        // Caps the pack at 1 to 5000 files and 100 GiB, and only allowlisted mods.
        if (manifest.Files.Count is < 1 or > 5000 || manifest.TotalBytes < 0 || manifest.TotalBytes > 100L * 1024 * 1024 * 1024
            || manifest.Mods.Any(m => !AllowedMods.Contains(m)))
            throw new IOException("Le manifeste du pack est invalide.");
        // Paths are compared case-insensitively, as on Windows two such entries would write the
        // same file.
        if (manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count)
            throw new IOException("Le manifeste contient des chemins en double.");
        // The sizes must add up to TotalBytes exactly, since progress reports use TotalBytes as
        // the total.
        if (manifest.Files.Any(f => f.Size < 0 || !Regex.IsMatch(f.Sha256, "^[a-fA-F0-9]{64}$"))
            || manifest.Files.Sum(f => f.Size) != manifest.TotalBytes)
            throw new IOException("Les tailles ou empreintes du pack sont invalides.");
        root = Path.GetFullPath(root);
        if (root.Contains(';')) throw new IOException("Choisissez un dossier sans point-virgule.");
        RejectLink(root);
        // The marker claims the folder, so a non-empty folder without it is refused rather than
        // mixed with existing content.
        var marker = Path.Combine(root, ".nexus-managed");
        RejectLink(marker);
        if (Directory.Exists(root) && !File.Exists(marker) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new IOException("Ce dossier contient déjà des fichiers. Choisissez un dossier vide pour les mods NEXUS.");
        Directory.CreateDirectory(root);
        await File.WriteAllTextAsync(marker, "NEXUS managed mod directory v1", token);
        var toDownload = new List<ModFile>();
        long ready = 0; var readyCount = 0;
        foreach (var item in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            var file = SafePath(root, item.Path);
            progress.Report(new TransferProgress("Vérification", item.Path, ready, manifest.TotalBytes, readyCount, manifest.Files.Count, 0));
            // ready and readyCount form the progress baseline that the download phase adds to.
            if (await MatchesAsync(file, item, token)) { ready += item.Size; readyCount++; } else toDownload.Add(item);
        }
        var wanted = 0L;
        foreach (var item in toDownload)
        {
            // The first 16 hex digits of the hash are part of the name, so a partial for different
            // content is never resumed.
            var part = SafePath(root, item.Path) + ".part." + item.Sha256[..16];
            RejectLink(part);
            var existing = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Only the bytes still missing are counted. For example, a 10 MiB file with a 4 MiB
            // partial needs 6 MiB. An oversized partial is set aside below, so the whole file counts.
            wanted += existing > item.Size ? item.Size : item.Size - existing;
        }
        // Keeps a 100 MiB margin; needing 2 GiB requires 2 GiB plus 100 MiB free on the root's
        // drive.
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < wanted + 100L * 1024 * 1024)
            throw new IOException($"Espace disque insuffisant. Libérez au moins {FormatBytes(wanted)} avant de réessayer.");
        var timer = Stopwatch.StartNew(); long transferred = 0;
        foreach (var item in toDownload)
        {
            token.ThrowIfCancellationRequested();
            var destination = SafePath(root, item.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Run again after directory creation so that the newly created folders are also
            // checked for links.
            _ = SafePath(root, item.Path);
            var part = destination + ".part." + item.Sha256[..16];
            RejectLink(part);
            var offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Set aside under a timestamped name rather than deleted, and the download restarts at
            // zero.
            if (offset > item.Size) { File.Move(part, part + ".invalid-" + DateTime.UtcNow.Ticks); offset = 0; }
            // An empty file gets an empty partial so the hash check and move below still have a
            // file; no request is sent since offset equals size.
            if (item.Size == 0 && !File.Exists(part)) await File.WriteAllBytesAsync(part, [], token);
            if (offset < item.Size)
            {
                var uri = new Uri(item.Url, UriKind.Absolute);
                // The URL must sit on the origin, at exactly /mods/ followed by the 64 lowercase
                // hex Id, with no query, fragment or user info.
                if (!Regex.IsMatch(item.Id, "^[a-f0-9]{64}$")
                    || uri.Scheme != origin.Scheme || uri.Host != origin.Host || uri.Port != origin.Port
                    || uri.AbsolutePath != "/mods/" + item.Id || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "")
                    throw new IOException("Adresse de téléchargement non autorisée.");
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // Open-ended range from the bytes already on disk, e.g. "bytes=4194304-" after 4
                // MiB.
                if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                await ApiClient.EnsureAsync(response, token);
                // A 206 must resume exactly at the offset and state the expected full size, or
                // appending would corrupt the file.
                if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent
                    && (response.Content.Headers.ContentRange?.From != offset || response.Content.Headers.ContentRange?.Length != item.Size))
                    throw new IOException("Réponse de reprise incohérente.");
                // A 200 means the server sent the whole file, so the partial is truncated via
                // FileMode.Create.
                if (response.StatusCode == System.Net.HttpStatusCode.OK) offset = 0;
                else if (response.StatusCode != System.Net.HttpStatusCode.PartialContent) throw new IOException("Réponse de téléchargement inattendue.");
                await using var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
                await using var input = await response.Content.ReadAsStreamAsync(token);
                var buffer = new byte[1 << 20]; var current = offset; var speed = Stopwatch.StartNew();
                while (true)
                {
                    // A fresh linked source per read makes the 45 s limit apply to each read
                    // alone; the filter lets user cancellation pass through unchanged.
                    using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    readTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                    int read;
                    try { read = await input.ReadAsync(buffer, readTimeout.Token); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new IOException("Le transfert ne répond plus. Relancez pour reprendre les fichiers partiels."); }
                    if (read == 0) break;
                    // current includes the resumed offset, so the limit covers the whole file.
                    current += read; if (current > item.Size) throw new IOException("Le serveur a envoyé un fichier trop volumineux.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    transferred += read;
                    // Reports at most about every 100 ms. Speed is bytes fetched this run over
                    // total elapsed time, with a 0.1 s floor; 50 MiB in 10 s reports 5 MiB/s.
                    if (speed.ElapsedMilliseconds > 100) { progress.Report(new TransferProgress("Téléchargement", item.Path, ready + current, manifest.TotalBytes, readyCount, manifest.Files.Count, transferred / Math.Max(timer.Elapsed.TotalSeconds, 0.1))); speed.Restart(); }
                }
                await output.FlushAsync(token);
                // A short body leaves the partial in place for the next run to resume.
                if (current != item.Size) throw new IOException("Téléchargement interrompu. Relancez la synchronisation pour reprendre.");
            }
            progress.Report(new TransferProgress("Contrôle d’intégrité", item.Path, ready + item.Size, manifest.TotalBytes, readyCount, manifest.Files.Count, 0));
            // The partial is hashed before it touches the destination. On mismatch it is renamed
            // with an .invalid- suffix and the installed file stays as it was.
            if (!await MatchesAsync(part, item, token))
            {
                if (File.Exists(part)) File.Move(part, part + ".invalid-" + DateTime.UtcNow.Ticks);
                throw new IOException("L’empreinte du fichier ne correspond pas au pack. Réessayez ; le fichier précédent est conservé.");
            }
            _ = SafePath(root, item.Path);
            await ReplaceVerifiedAsync(part, destination, item.Path, token);
            ready += item.Size; readyCount++;
            progress.Report(new TransferProgress("Installé", item.Path, ready, manifest.TotalBytes, readyCount, manifest.Files.Count, 0));
        }
        // Preserve files that no longer belong to the current pack instead of
        // deleting possibly user-created content. Only files NEXUS installed in
        // the previous manifest are considered retired, and only when their
        // content still matches the previous approved hash.
        var installedFile = Path.Combine(root, ".nexus-installed.json");
        // Both the record and its temporary file are link-checked before either is read or
        // written.
        RejectLink(installedFile);
        RejectLink(installedFile + ".tmp");
        if (File.Exists(installedFile))
        {
            List<ModFile>? previousFiles;
            try
            {
                // The record is the previously stored manifest; a null file list skips retirement.
                previousFiles = JsonSerializer.Deserialize<ModManifest>(await File.ReadAllTextAsync(installedFile, token), ApiClient.Json)?.Files;
            }
            catch (JsonException)
            {
                throw new IOException("L’historique local du pack est illisible. Choisissez un nouveau dossier de mods.");
            }
            if (previousFiles is not null)
            {
                var current = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                foreach (var old in previousFiles.Where(f => !current.Contains(f.Path)))
                {
                    var file = SafePath(root, old.Path);
                    if (!File.Exists(file)) continue;
                    // A changed old file aborts the sync before the record is rewritten, so the
                    // next run meets it again.
                    if (!await MatchesAsync(file, old, token))
                        throw new IOException($"Un ancien fichier géré a été modifié : {old.Path}. Conservez-le ailleurs avant de réessayer.");
                    // Preserve approved old files instead of deleting possibly
                    // useful save/config/user data that has left the pack.
                    var retired = Path.Combine(root, "_retired", DateTime.UtcNow.ToString("yyyyMMddHHmmss"), old.Path.Replace('/', Path.DirectorySeparatorChar));
                    // Files are moved to _retired under a yyyyMMddHHmmss UTC stamp, keeping their
                    // relative path. Each component from the root down is link-checked before
                    // folders are created.
                    var parent = root;
                    foreach (var part in Path.GetRelativePath(root, retired).Split(Path.DirectorySeparatorChar))
                    {
                        parent = Path.Combine(parent, part);
                        RejectLink(parent);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(retired)!);
                    File.Move(file, retired);
                }
            }
        }

        // The record is written to a temporary file and swapped in with the same busy-retry
        // handling as mod files.
        var history = installedFile + ".tmp";
        // A copy with Connection.Password blanked is stored, so the record on disk holds no
        // password.
        var localHistory = manifest with { Connection = manifest.Connection with { Password = "" } };
        await File.WriteAllTextAsync(history, JsonSerializer.Serialize(localHistory, ApiClient.Json), token);
        await ReplaceVerifiedAsync(history, installedFile, ".nexus-installed.json", token);
        progress.Report(new TransferProgress("Prêt à jouer", "Tous les fichiers sont vérifiés.", manifest.TotalBytes, manifest.TotalBytes, manifest.Files.Count, manifest.Files.Count, 0));
    }

    /// <summary>
    /// At 1 GiB or more it shows Gio with two decimals, otherwise Mio with one: 1536 MiB gives 1.50
    /// Gio and 512 KiB gives 0.5 Mio, using the current culture's decimal separator.
    /// </summary>
    public static string FormatBytes(long bytes) => bytes >= 1024 * 1024 * 1024 ? $"{bytes / 1024.0 / 1024 / 1024:0.00} Gio" : $"{bytes / 1024.0 / 1024:0.0} Mio";
}

/*
 * Persists launcher settings as JSON under the local application data folder and installs an
 * optional radio plugin from resources embedded in the assembly. SettingsStore reads and
 * atomically rewrites settings.json, and turns tokens into base64 text encrypted for the current
 * Windows user through DPAPI calls into crypt32. VoiceAddon copies three embedded files into the
 * mod folder under a game root. It refuses to touch existing files whose content it does not
 * recognise, stages each write in a .part file, backs up replaced files and undoes its changes if
 * any step throws. IsInstalled checks the same three files against the embedded bytes by SHA-256.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Nexus.Launcher;

/// <summary>Stores the session in %LocalAppData% and encrypts secrets for this Windows profile with DPAPI.</summary>
public static class SettingsStore
{
    public static string Folder { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NEXUS", "Launcher");
    /// <summary>
    /// Recomputed on every access, so a later change to Folder also moves the settings file.
    /// </summary>
    private static string FilePath => Path.Combine(Folder, "settings.json");
    /// <summary>
    /// Stores an absolute path. It only affects Load and Save calls made after it.
    /// </summary>
    internal static void UsePreviewFolder(string folder) => Folder = Path.GetFullPath(folder);

    /// <summary>
    /// A missing file, unreadable file, denied access or malformed JSON all yield default settings
    /// rather than an exception, and a file containing JSON null also gives a fresh instance.
    /// </summary>
    public static LauncherSettings Load()
    {
        try { return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath), ApiClient.Json) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>
    /// Writes the whole document to a sibling .tmp file and then moves it over settings.json with
    /// overwrite, so a reader never sees a half-written file. The folder is created first because
    /// it may not exist yet.
    /// </summary>
    public static void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(Folder);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, ApiClient.Json));
        File.Move(temporary, FilePath, true);
    }

    /// <summary>
    /// UTF-8 bytes are encrypted for this Windows user, then base64-encoded so the result can sit
    /// in a JSON string.
    /// </summary>
    public static string Seal(string token)
        => Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(token), true));

    /// <summary>
    /// Empty or null input gives an empty string. Any failure, such as bad base64 or data DPAPI
    /// cannot decrypt for this user, also gives an empty string instead of throwing.
    /// </summary>
    public static string Unseal(string value)
    {
        try
        {
            return string.IsNullOrEmpty(value) ? "" :
                Encoding.UTF8.GetString(Protect(Convert.FromBase64String(value), false));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Copies the bytes into unmanaged memory because DPAPI takes and returns raw DATA_BLOB
    /// buffers. The same helper encrypts or decrypts depending on the flag.
    /// </summary>
    private static byte[] Protect(byte[] data, bool encrypt)
    {
        var input = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            var ok = encrypt
                ? CryptProtectData(ref input, "NEXUS launcher session", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            // SetLastError on the imports makes the Win32 error code available here.
            if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // The output buffer is allocated by DPAPI, so it is copied into a managed array
                // and released with LocalFree.
                byte[] protectedBytes = new byte[output.Length];
                Marshal.Copy(output.Data, protectedBytes, 0, protectedBytes.Length);
                return protectedBytes;
            }
            finally { LocalFree(output.Data); }
        }
        finally
        {
            // The input buffer is zeroed before it is freed, so plaintext passed for encryption
            // does not linger in unmanaged memory.
            for (int index = 0; index < input.Length; index++)
                Marshal.WriteByte(input.Data, index, 0);
            Marshal.FreeHGlobal(input.Data);
        }
    }

    /// <summary>
    /// Field order mirrors the native DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    private struct Blob
    {
        public int Length;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr pointer);
}

/// <summary>Installs the verified optional radio plugin and rolls file changes back on failure.</summary>
public static class VoiceAddon
{
    public const string Mod = "@ZENTAREX_DiscordSolo";
    private static readonly string[] Files =
    [
        "addons/n3plvoice_main.pbo",
        "addons/n3plvoice_main.pbo.ZENTAREXVoiceSolo_v1.bisign",
        "keys/ZENTAREXVoiceSolo_v1.bikey"
    ];
    private static readonly Dictionary<string, string> Previous = new(StringComparer.Ordinal)
    {
        ["zentarex_voice_x64.dll"] = "0e06c2042e6444c38fef0b039b79d9027376b6fc8a51252f43164b235fce25de",
        ["addons/n3plvoice_main.pbo"] = "ad52796cea1ca93d3c9f577814d275dd27a7129683271c51e0fd4a0b3df53c9d",
        ["addons/n3plvoice_main.pbo.ZENTAREXVoiceSolo_v1.bisign"] = "beb43f749f3fc45d2b980a2077c04a6abbf1455af33b303b1b9b0393d728334a",
        ["keys/ZENTAREXVoiceSolo_v1.bikey"] = "e9de335864ae718847aa8d6809b8998c8d715ff05e36f6c7dab1f8519c68b459"
    };
    /// <summary>
    /// Hashes are lowercase hex SHA-256, matching how callers format them. Besides the dictionary
    /// entry, two of the files accept one extra hash each. The indexer throws for a path absent
    /// from Previous, and each entry of Files is present.
    /// </summary>
    private static bool IsKnownPrevious(string relative, string hash)
        => Previous[relative] == hash || (relative == "addons/n3plvoice_main.pbo" &&
                hash == "a9a38b5232a177a6db3882ae55a8aec1a1652464ad5bb8f5cf20d26ea4683a9a") ||
           (relative == "addons/n3plvoice_main.pbo.ZENTAREXVoiceSolo_v1.bisign" &&
                hash == "61bfec0945fd96470fe8bc022cdfd171e0cfd7647122677b9f761bdec0dd7b07");

    /// <summary>
    /// Slashes become dots in the resource name, so keys/name.bikey is looked up as the prefix
    /// followed by keys.name.bikey. A missing resource raises IOException.
    /// </summary>
    private static byte[] Embedded(string relative)
    {
        using var stream = typeof(VoiceAddon).Assembly.GetManifestResourceStream(
            "ZENTAREX.VoiceAddon." + relative.Replace('/', '.')) ?? throw new IOException("Le module radio est absent de cette version du launcher.");
        using var copy = new MemoryStream(); stream.CopyTo(copy); return copy.ToArray();
    }

    public static void Install(string root)
    {
        var managed = Path.Combine(Path.GetFullPath(root), ".nexus-managed");
        // The marker file must exist and must not be a reparse point such as a symlink or junction
        // before anything is installed.
        if (!File.Exists(managed) || (File.GetAttributes(managed) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Vérifiez d’abord les mods NEXUS depuis l’écran Jouer, puis installez le module radio.");
        var expected = Files.Select(f => (relative: f, path: DownloadEngine.SafePath(root, VoiceAddon.Mod + "/" + f), content: Embedded(f))).ToArray();
        foreach (var item in expected)
        {
            // Verify every target before changing anything. Unknown content is never replaced.
            if (File.Exists(item.path) && !File.ReadAllBytes(item.path).SequenceEqual(item.content) &&
                !IsKnownPrevious(item.relative, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(item.path))).ToLowerInvariant()))
                throw new IOException("Un module radio modifié existe déjà. Conservez-le ailleurs avant la mise à jour.");
        }
        // Records each replaced target with its backup path, or null when the file was new, so the
        // catch block can undo exactly those moves.
        var changed = new List<(string path, string? previous)>();
        // A fresh id per run keeps each run's backups in their own folder.
        var operation = Guid.NewGuid().ToString("N");
        try
        {
            foreach (var item in expected)
            {
                // Files already identical to the embedded bytes are left alone and are not
                // recorded for rollback.
                if (File.Exists(item.path) && File.ReadAllBytes(item.path).SequenceEqual(item.content)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(item.path)!);
                // Write complete bytes beside their final location, then replace atomically.
                var relativeTarget = Path.GetRelativePath(root, item.path).Replace('\\', '/');
                // The target is resolved again through SafePath from its root-relative form before
                // being written.
                var target = DownloadEngine.SafePath(root, relativeTarget);
                var part = DownloadEngine.SafePath(root, relativeTarget + ".part");
                // Reuse only an exactly matching staging file; a differing one stops the update.
                if (File.Exists(part))
                {
                    if (!File.ReadAllBytes(part).SequenceEqual(item.content))
                        throw new IOException("Un fichier radio partiel a été modifié. Conservez-le ailleurs avant de réessayer.");
                }
                else using (var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(item.content); stream.Flush(true); }
                string? backup = null;
                if (File.Exists(target))
                {
                    // Never replace a user's unknown file: its hash is checked again before the backup.
                    if (!IsKnownPrevious(item.relative, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(target))).ToLowerInvariant()))
                        throw new IOException("Le module radio a changé pendant sa mise à jour.");
                    // A target reaching this point differs from the embedded bytes but has a
                    // recognised hash. File.Copy without overwrite fails rather than clobber an
                    // existing backup.
                    backup = DownloadEngine.SafePath(root, VoiceAddon.Mod + "/_previous/" + operation + "/" + item.relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Copy(target, backup);
                }
                File.Move(part, target, true);
                changed.Add((target, backup));
            }
        }
        catch
        {
            // Undoes changes newest first: restores backups over replaced files and deletes files
            // that did not exist before, then rethrows the original error.
            foreach (var item in ((IEnumerable<(string path, string? previous)>)changed).Reverse())
            {
                if (item.previous is not null) File.Copy(item.previous, item.path, true);
                else File.Delete(item.path);
            }
            throw;
        }
    }

    /// <summary>
    /// True only when every file exists and its SHA-256 matches that of the embedded resource. An
    /// IOException, including a missing resource, yields false; other exceptions propagate.
    /// </summary>
    public static bool IsInstalled(string root)
    {
        try
        {
            return Files.All(f =>
            {
                var path = DownloadEngine.SafePath(root, VoiceAddon.Mod + "/" + f);
                return File.Exists(path) && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)), System.Security.Cryptography.SHA256.HashData(Embedded(f)));
            });
        }
        catch (IOException) { return false; }
    }
}

using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Nexus.Launcher;

/// <summary>Finds, detects and starts the Arma 3 client.</summary>
public static class GameLauncher
{
    public static bool IsRunning()
    {
        foreach (string name in new[] { "arma3_x64", "arma3" })
        {
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process process in processes) process.Dispose();
            if (processes.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Arma 3's install folder as Windows records it for Steam, else Steam's default library; ""
    /// when the game is in neither.
    /// </summary>
    public static string FindGame()
    {
        string? folder = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Bohemia Interactive\Arma 3", "main", null) as string
            : null;
        foreach (string? candidate in new[] { folder, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", "Arma 3") })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            string executable = Path.Combine(candidate, "arma3_x64.exe");
            if (File.Exists(executable)) return executable;
        }
        return "";
    }

    /// <summary>
    /// The mods go in one -mod= argument joined by ';', which is why DownloadEngine refuses a mods
    /// folder containing one.
    /// </summary>
    public static void Start(string executable, string modsDirectory, ModManifest manifest, bool addRadio)
    {
        var mods = manifest.Mods.Append(addRadio ? VoiceAddon.Mod : null).OfType<string>().Select(mod => Path.Combine(modsDirectory, mod));
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) };
        info.ArgumentList.Add("-mod=" + string.Join(';', mods));
        info.ArgumentList.Add("-connect=" + manifest.Connection.Host);
        info.ArgumentList.Add("-port=" + manifest.Connection.Port);
        if (!string.IsNullOrEmpty(manifest.Connection.Password)) info.ArgumentList.Add("-password=" + manifest.Connection.Password);
        try
        {
            using Process process = Process.Start(info) ?? throw new IOException("Arma 3 n’a pas pu être lancé.");
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            throw new IOException("Arma 3 n’a pas pu être lancé. Vérifiez le client choisi dans les paramètres.", error);
        }
    }
}

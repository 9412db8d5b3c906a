/*
 * Checks launcher pieces against a fresh temporary folder per test, which is deleted on disposal.
 * The tests cover the voice add-on's install guard, the settings round trip, the refusals in
 * DownloadEngine.SafePath and the exact command line that GameLauncher.Start builds. The assembly
 * attribute runs the tests one after another, so tests that change process-wide state, such as
 * SettingsStore's folder, never overlap.
 */
using System.Text;
using Nexus.Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nexus.Tests;

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("nexus-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void VoiceAddonInstallsOnlyIntoAManagedFolderAndNeverOverAnUnknownFile()
    {
        // A folder without the .nexus-managed marker file must be refused.
        Assert.Throws<IOException>(() => VoiceAddon.Install(folder));
        File.WriteAllText(Path.Combine(folder, ".nexus-managed"), "NEXUS managed mod directory v1");
        Assert.False(VoiceAddon.IsInstalled(folder));

        VoiceAddon.Install(folder);
        Assert.True(File.Exists(Path.Combine(folder, "@ZENTAREX_DiscordSolo", "addons", "n3plvoice_main.pbo")));
        Assert.True(File.Exists(Path.Combine(folder, "@ZENTAREX_DiscordSolo", "keys", "ZENTAREXVoiceSolo_v1.bikey")));
        Assert.True(VoiceAddon.IsInstalled(folder));

        // A player's own key file is put where the add-on's key goes. Install must then refuse,
        // leave that file's text as it was and create no addons folder, so the check has to come
        // before any write.
        Directory.Delete(Path.Combine(folder, "@ZENTAREX_DiscordSolo"), true);
        var key = Path.Combine(folder, "@ZENTAREX_DiscordSolo", "keys", "ZENTAREXVoiceSolo_v1.bikey");
        Directory.CreateDirectory(Path.GetDirectoryName(key)!);
        File.WriteAllText(key, "clé du joueur");
        Assert.Throws<IOException>(() => VoiceAddon.Install(folder));
        Assert.Equal("clé du joueur", File.ReadAllText(key));
        Assert.False(Directory.Exists(Path.Combine(folder, "@ZENTAREX_DiscordSolo", "addons")));
    }

    [Fact]
    public void SettingsSurviveASaveAndACorruptFileLoadsAsDefaults()
    {
        // Points the store at the temporary folder, where the corrupt-file step below overwrites
        // settings.json.
        SettingsStore.UsePreviewFolder(folder);
        SettingsStore.Save(new LauncherSettings { Username = "Jean", GameExecutable = "/jeu/arma3_x64.exe", TokenExpires = 42, DisableGameRadio = true });
        var loaded = SettingsStore.Load();
        Assert.Equal(("Jean", "/jeu/arma3_x64.exe", 42L, true), (loaded.Username, loaded.GameExecutable, loaded.TokenExpires, loaded.DisableGameRadio));

        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ pas du json");
        // Unparsable JSON loads as defaults, seen here as an empty Username.
        Assert.Equal("", SettingsStore.Load().Username);
    }

    /// <summary>
    /// The cases are a backslash separator, a parent-folder step, a mod outside the pack, the
    /// Windows device name CON, a trailing dot and a trailing space.
    /// </summary>
    [Theory]
    [InlineData("@CBA_A3\\addons\\cba.pbo")]
    [InlineData("@CBA_A3/../evil.pbo")]
    [InlineData("@Inconnu/addons/x.pbo")]
    [InlineData("@CBA_A3/addons/CON.pbo")]
    [InlineData("@CBA_A3/addons/x.pbo.")]
    [InlineData("@CBA_A3/addons/x.pbo ")]
    public void SafePathRefusesEachGuardedKindOfPath(string relative)
    {
        Assert.Throws<IOException>(() => DownloadEngine.SafePath(folder, relative));
    }

    /// <summary>
    /// SetUnixFileMode is marked as unsupported on Windows, and this attribute lets the platform
    /// analyzer accept the call.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void PlayStartsTheGameWithThePackModsTheRadioAndTheServer()
    {
        var game = Path.Combine(folder, "game", "arma3_x64.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(game)!);
        // The fake game prints its working directory and then each argument on its own line: five
        // lines for this manifest.
        File.WriteAllText(game, "#!/bin/sh\npwd > arguments.txt\nfor a in \"$@\"; do echo \"$a\" >> arguments.txt; done\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Two mods and a password, so every kind of argument appears.
        var manifest = new ModManifest("1", "", ["@CBA_A3", "@task_force_radio"], 0, [], new ServerConnection("127.0.0.1", 2302, "secret"), new LauncherUser("Jean"));
        var mods = Path.Combine(folder, "mods");

        string[] Launch(bool addRadio)
        {
            File.Delete(Path.Combine(folder, "game", "arguments.txt"));
            GameLauncher.Start(game, mods, manifest, addRadio);
            var output = Path.Combine(folder, "game", "arguments.txt");
            // Start does not wait for the process, so the test polls up to 100 × 50 ms, about 5 s,
            // for all five lines.
            for (var wait = 0; wait < 100 && !(File.Exists(output) && File.ReadAllLines(output).Length == 5); wait++) Thread.Sleep(50);
            return File.ReadAllLines(output);
        }

        // The working directory is the executable's folder, and the radio add-on comes last in the
        // ';'-joined mod list.
        Assert.Equal(new[]
        {
            Path.Combine(folder, "game"),
            "-mod=" + Path.Combine(mods, "@CBA_A3") + ";" + Path.Combine(mods, "@task_force_radio") + ";" + Path.Combine(mods, "@ZENTAREX_DiscordSolo"),
            "-connect=127.0.0.1", "-port=2302", "-password=secret"
        }, Launch(true));
        Assert.Equal("-mod=" + Path.Combine(mods, "@CBA_A3") + ";" + Path.Combine(mods, "@task_force_radio"), Launch(false)[1]);
    }
}

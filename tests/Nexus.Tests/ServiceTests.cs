/*
 * Exercises the launcher's client code against the service run by the shared StandIn fixture. The
 * tests cover signing in and out, synchronizing the pack into a temporary folder, rejecting served
 * bytes whose hash differs from the manifest, and downloading, validating and applying a signed
 * self-update. Each test signs in through its own ApiClient and works under its own temporary
 * folder, which Dispose deletes. Every test in the collection sees the same served pack, so a test
 * that removes a pack file writes it back before it ends.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Nexus.Launcher;
using Xunit;

namespace Nexus.Tests;

/// <summary>
/// Joining this collection hands every test the one StandIn instance through the primary
/// constructor. xUnit also runs the tests of one collection one after another, so they never change
/// the served data at the same time.
/// </summary>
[Collection("stand-in")]
public sealed class ServiceTests(StandIn standIn) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a folder of its own.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("nexus-").FullName;
    private readonly ApiClient api = new();

    /// <summary>
    /// Runs after each test: it releases the client and recursively removes everything synchronized
    /// or prepared into the folder.
    /// </summary>
    public void Dispose()
    {
        api.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Keeps only the phase name of each progress report, in order. A test can then check which
    /// phases a synchronization passed through, for example that nothing was installed.
    /// </summary>
    private sealed class Phases : IProgress<TransferProgress>
    {
        public readonly List<string> Seen = [];
        public void Report(TransferProgress value) => Seen.Add(value.Phase);
    }

    // Each await resumes on a new thread, as the helper's awaits may on the thread pool.
    private sealed class NewThreads : SynchronizationContext
    {
        /// <summary>
        /// Setting the context again inside the new thread keeps later awaits in the same chain
        /// posting here instead of continuing inline.
        /// </summary>
        public override void Post(SendOrPostCallback work, object? state) => new Thread(() => { SetSynchronizationContext(this); work(state); }).Start();
    }

    /// <summary>
    /// The token from the login is stored on the client before the manifest call, so that call is
    /// made as the signed-in user.
    /// </summary>
    private async Task<ModManifest> SignInAsync(string username = "jean")
    {
        api.SetToken((await api.LoginAsync(username, "nexus-essai", default)).Token);
        return await api.ManifestAsync(default);
    }

    [Fact]
    public async Task SignInLoadsThePackAndSignOutEndsTheSession()
    {
        var manifest = await SignInAsync();
        // One tuple assertion checks both values: the manifest belongs to the signed-in user and
        // lists two files.
        Assert.Equal(("jean", 2), (manifest.User.Username, manifest.Files.Count));
        await api.LogoutAsync(default);
        // After logout the stored token is refused, so the same manifest call now throws.
        await Assert.ThrowsAsync<AccessDeniedException>(() => api.ManifestAsync(default));

        // A wrong password raises the same exception type, and its message is the text shown to
        // the user.
        var refused = await Assert.ThrowsAsync<AccessDeniedException>(() => api.LoginAsync("jean", "mauvais", default));
        Assert.Equal("Identifiant ou mot de passe incorrect.", refused.Message);
    }

    [Fact]
    public async Task SynchronizeInstallsResumesThroughRangeAndRetiresOldFiles()
    {
        var mods = Path.Combine(folder, "mods");
        var manifest = await SignInAsync();
        // The engine is given the client's HttpClient and the service origin to download from.
        var engine = new DownloadEngine(api.Http, ApiClient.Origin);
        await engine.SynchronizeAsync(manifest, mods, new Phases(), default);
        // Every installed file must equal, byte for byte, the file served from the service's copy
        // of the pack.
        foreach (var file in manifest.Files)
            Assert.Equal(File.ReadAllBytes(standIn.Pack(file.Path)), File.ReadAllBytes(Path.Combine(mods, file.Path)));
        Assert.True(File.Exists(Path.Combine(mods, ".nexus-installed.json")));

        var again = new Phases();
        // A second pass over unchanged files reports no install phase, so nothing is installed
        // again.
        await engine.SynchronizeAsync(manifest, mods, again, default);
        Assert.DoesNotContain("Installé", again.Seen);

        // A partial whose first bytes are kept is completed from its length: with a foreign
        // prefix, the completed file is that prefix plus the served rest, and fails the hash.
        var cba = manifest.Files.Single(f => f.Path.StartsWith("@CBA_A3/"));
        var installed = Path.Combine(mods, cba.Path);
        File.Delete(installed);
        // The partial's name is the target path, then .part., then the first 16 characters of the
        // expected hash. Its five foreign bytes stand where the pack's first five bytes belong.
        File.WriteAllText(installed + ".part." + cba.Sha256[..16], "XXXXX");
        var error = await Assert.ThrowsAsync<IOException>(() => engine.SynchronizeAsync(manifest, mods, new Phases(), default));
        Assert.StartsWith("L’empreinte du fichier ne correspond pas au pack.", error.Message);
        // The failed result is kept beside the target under a name containing .invalid-, and there
        // must be exactly one.
        var rejected = Directory.GetFiles(Path.GetDirectoryName(installed)!, "*.invalid-*").Single();
        // Worked through: the five kept bytes XXXXX, then the served file from offset 5 onward.
        // This shows that only the missing range was requested.
        Assert.Equal("XXXXX" + File.ReadAllText(standIn.Pack(cba.Path))[5..], File.ReadAllText(rejected));
        await engine.SynchronizeAsync(manifest, mods, new Phases(), default);
        Assert.Equal(File.ReadAllBytes(standIn.Pack(cba.Path)), File.ReadAllBytes(installed));

        // With the file gone from the served pack, a freshly fetched manifest no longer lists it,
        // and the pass retires the installed copy.
        File.Delete(standIn.Pack(cba.Path));
        await engine.SynchronizeAsync(await api.ManifestAsync(default), mods, new Phases(), default);
        Assert.False(File.Exists(installed));
        // The retired copy sits somewhere below _retired, so the search covers all subdirectories
        // and expects exactly one match.
        Assert.Single(Directory.GetFiles(Path.Combine(mods, "_retired"), "cba_main.pbo", SearchOption.AllDirectories));
        // The served pack is shared with later tests, so the removed file is written back from its
        // retired copy.
        File.WriteAllBytes(standIn.Pack(cba.Path), File.ReadAllBytes(Directory.GetFiles(Path.Combine(mods, "_retired"), "cba_main.pbo", SearchOption.AllDirectories)[0]));
    }

    [Fact]
    public async Task ServedBytesThatDoNotMatchThePackFailAndKeepTheInstalledFile()
    {
        var mods = Path.Combine(folder, "mods");
        var manifest = await SignInAsync();
        var engine = new DownloadEngine(api.Http, ApiClient.Origin);
        await engine.SynchronizeAsync(manifest, mods, new Phases(), default);
        var first = manifest.Files[0];
        // The with-expressions replace only the first file's expected hash and leave the other
        // files as the service announced them.
        var announced = manifest with { Files = [first with { Sha256 = new string('0', 64) }, .. manifest.Files.Skip(1)] };

        var error = await Assert.ThrowsAsync<IOException>(() => engine.SynchronizeAsync(announced, mods, new Phases(), default));
        Assert.Equal("L’empreinte du fichier ne correspond pas au pack. Réessayez ; le fichier précédent est conservé.", error.Message);
        // The copy installed by the first pass stays unchanged after the failed pass.
        Assert.Equal(File.ReadAllBytes(standIn.Pack(first.Path)), File.ReadAllBytes(Path.Combine(mods, first.Path)));
    }

    [Fact]
    public async Task SelfUpdateDownloadsAndVerifiesTheSignedRelease()
    {
        SettingsStore.UsePreviewFolder(folder);
        // A running version of 1.0.0 makes the served 1.1.0 release count as newer.
        var updater = new SelfUpdater(api.Http, version: new Version(1, 0, 0));
        var (release, envelope) = await updater.CheckAsync(default);
        Assert.Equal("1.1.0", release.Version);

        var package = await updater.PrepareAsync(envelope, new Phases(), default);
        // The prepared package is, byte for byte, the launcher build that StandIn publishes as the
        // release.
        Assert.Equal(File.ReadAllBytes(StandIn.Release), File.ReadAllBytes(package));
        // The signed envelope text is saved unchanged next to the package.
        Assert.Equal(envelope, File.ReadAllText(Path.Combine(Path.GetDirectoryName(package)!, "release.json")));

        // The helper swaps the package in, but it can't start here: the health check fails, the
        // old build comes back and the helper still returns its exit code.
        var target = Path.Combine(folder, "Nexus.Launcher.exe");
        File.WriteAllText(target, "ancienne version");
        var plan = Path.Combine(Path.GetDirectoryName(package)!, "plan.json");
        // The plan names the file to replace, that file's current hash, the prepared package and
        // the envelope.
        File.WriteAllText(plan, JsonSerializer.Serialize(new UpdatePlan(target, await SelfUpdater.HashAsync(target, default), package, envelope, 0, false), ApiClient.Json));
        var previous = SynchronizationContext.Current;
        // ApplyAsync starts under NewThreads, so each of its continuations runs on a fresh thread.
        // The previous context is restored right away, before the test awaits, so the test's own
        // continuation is unaffected.
        SynchronizationContext.SetSynchronizationContext(new NewThreads());
        var applied = SelfUpdater.ApplyAsync(plan);
        SynchronizationContext.SetSynchronizationContext(previous);
        // The task's result is the helper's exit code, here 1.
        Assert.Equal(1, await applied);
        Assert.Equal("ancienne version", File.ReadAllText(target));
    }

    [Fact]
    public void ValidateRefusesAChangedPayloadAnotherDestinationAndAnOlderVersion()
    {
        var key = SelfUpdater.PublicKey();
        // Serializes a release record to JSON and signs exactly those bytes with RSA, SHA-256 and
        // PKCS#1 padding, using the private key file kept with the service. The payload is base64
        // text, so the signature covers the exact bytes that Validate will decode.
        string Sign(string url, string version = "1.1.0")
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new LauncherRelease(version, url, 4096, new string('a', 64), ""), ApiClient.Json);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(Path.Combine(StandIn.Repository, "stubs", "NexusApi", "update-private.pem")));
            return JsonSerializer.Serialize(new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))), ApiClient.Json);
        }
        var origin = new Uri("https://localhost:5443/");
        var good = Sign("https://localhost:5443/assets/NEXUS-Launcher-win-x64-1.1.0.exe");
        // A correct signature, an allowed destination and a newer version all pass, and the
        // decoded release is returned.
        Assert.Equal("1.1.0", SelfUpdater.Validate(good, key, new Version(1, 0, 0), origin).Version);

        var signed = JsonSerializer.Deserialize<SignedRelease>(good, ApiClient.Json)!;
        // Changing the 4096 value inside the payload leaves the signature as it was, so verifying
        // the changed bytes must fail.
        var changed = Encoding.UTF8.GetString(Convert.FromBase64String(signed.Payload)).Replace("4096", "4097");
        var tampered = JsonSerializer.Serialize(signed with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(changed)) }, ApiClient.Json);
        Assert.Equal("La signature de cette mise à jour ne peut pas être vérifiée.", Assert.Throws<IOException>(() => SelfUpdater.Validate(tampered, key, new Version(1, 0, 0), origin)).Message);
        // Both another host and another path on the right host are refused, even though each is
        // correctly signed.
        foreach (var elsewhere in new[] { "https://example.invalid/assets/NEXUS-Launcher-win-x64-1.1.0.exe", "https://localhost:5443/other/NEXUS-Launcher-win-x64-1.1.0.exe" })
            Assert.Equal("La destination de mise à jour n’est pas autorisée.", Assert.Throws<IOException>(() => SelfUpdater.Validate(Sign(elsewhere), key, new Version(1, 0, 0), origin)).Message);
        // The same valid envelope is refused when the running version, 1.2.0, is newer than the
        // 1.1.0 it offers.
        Assert.Equal("Cette annonce propose une ancienne version du launcher.", Assert.Throws<IOException>(() => SelfUpdater.Validate(good, key, new Version(1, 2, 0), origin)).Message);
    }
}

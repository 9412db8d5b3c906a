/*
 * Runs the service as a child process for a whole test collection, then stops it and deletes its
 * data copy. The constructor copies the built service's data folder into a temporary folder and
 * starts the service. Environment variables point the service at that copy and at the launcher
 * build, and the constructor polls until the service answers. Paths are found by walking up from
 * the test output to the solution file and reusing the build configuration name.
 */
using System.Diagnostics;
using Xunit;

namespace Nexus.Tests;

/// <summary>
/// Starts the web-service stand-in (stubs/NexusApi) on its default address, over a copy of its
/// data that the tests may change, with the launcher's own build as the published release.
/// </summary>
public sealed class StandIn : IDisposable
{
    public static readonly string Repository = FindRepository(AppContext.BaseDirectory);
    /// <summary>
    /// The configuration is the name of the test output's parent folder, so an output of
    /// bin/Debug/framework/ gives Debug. The trailing slash is trimmed first, because otherwise
    /// GetDirectoryName would return the same folder.
    /// </summary>
    public static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!;
    public readonly string Data = Directory.CreateTempSubdirectory("nexus-data-").FullName;
    public static readonly string Release = Path.Combine(Repository, "Nexus.Launcher", "bin", Configuration, "net10.0-windows", "Nexus.Launcher.dll");
    private readonly Process server;

    public StandIn()
    {
        var output = Path.Combine(Repository, "stubs", "NexusApi", "bin", Configuration, "net10.0");
        foreach (var file in Directory.EnumerateFiles(Path.Combine(output, "data"), "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Data, Path.GetRelativePath(Path.Combine(output, "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(output, "NexusApi.dll") }, RedirectStandardOutput = true };
        start.Environment["NEXUS_STUB_DATA"] = Data;
        start.Environment["NEXUS_RELEASE_FILE"] = Release;
        server = Process.Start(start)!;
        // Reading and discarding standard output keeps the redirected pipe from filling up and
        // stalling the service.
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        using var http = new HttpClient();
        // Retries every 200 ms. After 100 attempts, or once the process has exited, the filter no
        // longer matches and the request exception escapes the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try { http.GetStringAsync("https://localhost:5443/server-status").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) when (attempt < 100 && !server.HasExited) { Thread.Sleep(200); }
        }
    }

    public string Pack(string relative) => Path.Combine(Data, "pack", relative);

    /// <summary>
    /// Climbs one folder at a time until a folder holds the solution file.
    /// </summary>
    private static string FindRepository(string folder) =>
        File.Exists(Path.Combine(folder, "Nexus.slnx")) ? folder : FindRepository(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    public void Dispose()
    {
        // Kills the whole process tree and waits for it to exit before deleting the data it used.
        server.Kill(true);
        server.WaitForExit();
        Directory.Delete(Data, true);
    }
}

/// <summary>
/// Binds the collection name to StandIn, so xUnit creates one instance for all tests in the
/// collection and disposes it after them.
/// </summary>
[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandIn>;

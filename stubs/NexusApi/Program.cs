// Stand-in for the NEXUS community web service: sign-in, mod pack, server status, radio sessions and
// states, and launcher releases, on the paths the launcher's ApiClient uses. Its data are the small
// files under data/ (or the folder NEXUS_STUB_DATA names), read again on each request.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var data = Environment.GetEnvironmentVariable("NEXUS_STUB_DATA") is { Length: > 0 } folder ? folder : Path.Combine(AppContext.BaseDirectory, "data");
string[] allowedMods = ["@CBA_A3", "@task_force_radio", "@A3PL", "@NEXUS_Compat"];
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var tokens = new ConcurrentDictionary<string, (string Username, DateTimeOffset Expires)>();
var bindings = new ConcurrentDictionary<string, string>();
// One running server session: every member meets in the same radio lobby.
var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, name)))!;
IEnumerable<JsonObject> Accounts() => Read("accounts.json")["accounts"]!.AsArray().OfType<JsonObject>();
JsonObject? Account(string username) => Accounts().FirstOrDefault(a => (string?)a["username"] == username);
IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static string Sha256(string path) { using var file = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(); }

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "https://127.0.0.1:5443");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = LocalhostCertificate()));
var app = builder.Build();

// Every other api/ and mods/ path needs a live token.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    if ((path.StartsWith("/api/") && path != "/api/login") || path.StartsWith("/mods/"))
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header[7..], out var session) || session.Expires < DateTimeOffset.UtcNow)
        {
            await Error(401, "Session NEXUS expirée. Reconnectez-vous.").ExecuteAsync(context);
            return;
        }
        context.Items["token"] = header[7..];
        context.Items["user"] = session.Username;
    }
    await next();
});

app.MapPost("/api/login", (JsonObject body) =>
{
    var account = Account((string?)body["username"] ?? "");
    if (account is null || (string?)account["password"] != (string?)body["password"])
        return Error(401, "Identifiant ou mot de passe incorrect.");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    var expires = DateTimeOffset.UtcNow.AddHours(12);
    tokens[token] = ((string)account["username"]!, expires);
    return Results.Json(new { token, expires = expires.ToUnixTimeSeconds(), user = new { username = (string?)account["username"], role = (string?)account["role"] } });
});

app.MapPost("/api/logout", (HttpContext context) => { tokens.TryRemove((string)context.Items["token"]!, out _); return Results.NoContent(); });

(string Path, string Sha256)[] PackFiles() => Directory.EnumerateFiles(Path.Combine(data, "pack"), "*", SearchOption.AllDirectories)
    .Select(file => Path.GetRelativePath(Path.Combine(data, "pack"), file).Replace('\\', '/'))
    .Where(relative => allowedMods.Contains(relative.Split('/')[0]))
    .Order(StringComparer.Ordinal).Select(relative => (relative, Sha256(Path.Combine(data, "pack", relative)))).ToArray();

app.MapGet("/api/manifest", (HttpContext context) =>
{
    var origin = $"{context.Request.Scheme}://{context.Request.Host}/";
    var files = PackFiles().Select(f => new { id = f.Sha256, path = f.Path, size = new FileInfo(Path.Combine(data, "pack", f.Path)).Length, sha256 = f.Sha256, url = origin + "mods/" + f.Sha256 }).ToList();
    var account = Account((string)context.Items["user"]!)!;
    return Results.Json(new
    {
        version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', files.Select(f => f.path + ":" + f.sha256))))).ToLowerInvariant(),
        generated = DateTimeOffset.UtcNow.ToString("O"),
        mods = files.Select(f => f.path.Split('/')[0]).Distinct().ToArray(),
        totalBytes = files.Sum(f => f.size),
        files,
        connection = Read("server.json")["connection"],
        user = new { username = (string?)account["username"], role = (string?)account["role"] }
    });
});

app.MapGet("/mods/{id}", (string id) => PackFiles().FirstOrDefault(f => f.Sha256 == id) is { Path: not null } file
    ? Results.File(Path.Combine(data, "pack", file.Path), "application/octet-stream", enableRangeProcessing: true)
    : Error(404, "Fichier absent du pack."));

app.MapGet("/server-status", () => Read("server.json")["status"]);

app.MapGet("/api/voice/configuration", () => Read("server.json")["voice"]);

// The Discord stand-in's access tokens name their user, as Discord's own user lookup would.
app.MapPost("/api/voice/bind", (HttpContext context, JsonObject body) =>
{
    var match = Regex.Match((string?)body["accessToken"] ?? "", @"\Adiscord-stub-access\.([1-9][0-9]{16,19})\.[0-9a-f]+\z");
    if (!match.Success) return Error(400, "Discord n’a pas reconnu ce compte.");
    bindings[(string)context.Items["user"]!] = match.Groups[1].Value;
    return Results.NoContent();
});

app.MapPost("/api/voice/session", (HttpContext context) =>
{
    var username = (string)context.Items["user"]!;
    if (!bindings.TryGetValue(username, out var discordId)) return Error(409, "Associez d’abord votre compte Discord à votre personnage.");
    return Results.Json(new { sessionId, listenerSteamId = (string?)Account(username)!["steamId"], discordId, secret });
});

// Peers are the players' current states with the Discord ids bound to their accounts.
app.MapGet("/api/voice/state", (HttpContext context) =>
{
    var steamOf = Accounts().ToDictionary(a => (string)a["steamId"]!, a => (string)a["username"]!);
    var peers = new JsonArray();
    foreach (var state in Read("states.json")["players"]!.AsArray().OfType<JsonObject>())
        if (steamOf.TryGetValue((string?)state["steamId"] ?? "", out var owner) && bindings.TryGetValue(owner, out var discordId))
        {
            state["discordId"] = discordId;
            peers.Add(state.DeepClone());
        }
    return Results.Json(new { sessionId, listenerSteamId = (string?)Account((string)context.Items["user"]!)!["steamId"], expiresInMilliseconds = 2000, peers });
});

// The release is the launcher build NEXUS_RELEASE_FILE names, announced with its own version.
var release = Environment.GetEnvironmentVariable("NEXUS_RELEASE_FILE") ?? "";
string? ReleaseVersion() => File.Exists(release) ? FileVersionInfo.GetVersionInfo(release).ProductVersion?.Split('+')[0] : null;

app.MapGet("/assets/launcher-update.json", (HttpContext context) =>
{
    if (ReleaseVersion() is not { } version) return Error(404, "Aucune version publiée.");
    var payload = JsonSerializer.SerializeToUtf8Bytes(new
    {
        version,
        url = $"https://{context.Request.Host}/assets/NEXUS-Launcher-win-x64-{version}.exe",
        size = new FileInfo(release).Length,
        sha256 = Sha256(release),
        notes = "Version publiée par le serveur local."
    }, json);
    using var rsa = RSA.Create();
    rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-private.pem")));
    return Results.Json(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
});

app.MapGet("/assets/NEXUS-Launcher-win-x64-{version}.exe", (string version) => version == ReleaseVersion()
    ? Results.File(release, "application/octet-stream", enableRangeProcessing: true)
    : Error(404, "Version inconnue."));

app.Run();

// A self-signed certificate for localhost, made once and kept in this user's .NET stores; its
// place in the user root store is what makes the launcher trust it, with no check turned off.
static X509Certificate2 LocalhostCertificate()
{
    const string subject = "CN=localhost, O=NEXUS stand-in";
    using var mine = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
    var certificate = mine.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false).OfType<X509Certificate2>()
        .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
    if (certificate is null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        mine.Add(certificate);
    }
    using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
    if (root.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
        root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
    return certificate;
}

/*
 * Sends every call through one HttpClient rooted at Origin. SendAsync sends an optional JSON body
 * and hands any non-success reply to EnsureAsync, which turns it into an exception. The reading
 * calls then deserialize the body with the shared Json options. The bearer header that the
 * protected calls need exists only after SetToken, so a login result's token must be passed to it
 * before the other calls. A response belongs to whichever method uses it last, which disposes it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Nexus.Launcher;

/// <summary>The launcher's client of the community web service.</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read,
    /// for both request bodies and replies.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// NEXUS_ORIGIN points the launcher at another service; the default is the local stand-in.
    /// </summary>
    public static Uri Origin { get; } = new((Environment.GetEnvironmentVariable("NEXUS_ORIGIN") is { Length: > 0 } origin ? origin.TrimEnd('/') : "https://localhost:5443") + "/");
    public HttpClient Http { get; } = new() { BaseAddress = Origin };

    /// <summary>
    /// The default headers apply to every later request on this client, and an empty token removes
    /// the header again.
    /// </summary>
    public void SetToken(string token)
        => Http.DefaultRequestHeaders.Authorization = token == "" ? null : new AuthenticationHeaderValue("Bearer", token);

    public Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct)
        => ReadAsync<LoginResult>(HttpMethod.Post, "api/login", new { username, password }, ct);

    /// <summary>
    /// Nothing is read from the reply, but a failing status still throws before the dispose.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct) => (await SendAsync(HttpMethod.Post, "api/logout", null, ct)).Dispose();

    public Task<ModManifest> ManifestAsync(CancellationToken ct) => ReadAsync<ModManifest>(HttpMethod.Get, "api/manifest", null, ct);

    public Task<GuildVoiceConfiguration> VoiceConfigurationAsync(CancellationToken ct)
        => ReadAsync<GuildVoiceConfiguration>(HttpMethod.Get, "api/voice/configuration", null, ct);

    public async Task BindVoiceAsync(string accessToken, CancellationToken ct)
        => (await SendAsync(HttpMethod.Post, "api/voice/bind", new { accessToken }, ct)).Dispose();

    public Task<GameVoiceSession> StartVoiceSessionAsync(CancellationToken ct)
        => ReadAsync<GameVoiceSession>(HttpMethod.Post, "api/voice/session", null, ct);

    public Task<GameVoiceState> VoiceStateAsync(CancellationToken ct)
        => ReadAsync<GameVoiceState>(HttpMethod.Get, "api/voice/state", null, ct);

    private async Task<T> ReadAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Disposed only after the body has been read.
        using var response = await SendAsync(method, path, body, ct);
        // An empty body already makes ReadFromJsonAsync throw; a body that is the JSON literal
        // null deserializes to null and ends in this throw.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new JsonException("Réponse vide du service NEXUS.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Disposing the request also disposes its JSON content once the send has finished.
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, options: Json) };
        var response = await Http.SendAsync(request, ct);
        // On success the caller owns the response and must dispose it; on failure it is disposed
        // here before the exception goes on.
        try { await EnsureAsync(response, ct); return response; }
        catch { response.Dispose(); throw; }
    }

    /// <summary>
    /// A refused session becomes AccessDeniedException, which signs the member out; any other
    /// failure keeps its status code for VoiceWindow.
    /// </summary>
    public static async Task EnsureAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        try
        {
            // The message comes from a top-level "error" string. A body that is not JSON, lacks
            // the key, or has a root or value of the wrong kind leaves message null, so the
            // generic text is used.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            message = document.RootElement.GetProperty("error").GetString();
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { }
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new AccessDeniedException(message ?? "Session NEXUS refusée. Reconnectez-vous.");
        // A 502 with no JSON body, for example, gives "Le service NEXUS a répondu 502…" and keeps
        // StatusCode 502 for the caller.
        throw new HttpRequestException(message ?? $"Le service NEXUS a répondu {(int)response.StatusCode}. Réessayez plus tard.", null, response.StatusCode);
    }

    public void Dispose() => Http.Dispose();
}

public sealed class AccessDeniedException(string message) : Exception(message);

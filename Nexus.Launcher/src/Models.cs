/*
 * Immutable sealed records with value equality hold login, voice, server connection and mod file
 * data.
 */
namespace Nexus.Launcher;

public sealed record LoginResult(string Token, long Expires, LauncherUser User);

/// <summary>
/// Role may be left out when constructing, in which case it is null.
/// </summary>
public sealed record LauncherUser(string Username, string? Role = null);

public sealed record GuildVoiceConfiguration(bool Enabled, string GuildId, string ChannelId);

public sealed record GameVoiceSession(string SessionId, string ListenerSteamId, string DiscordId, string Secret);

public sealed record GameVoiceState(string SessionId, string ListenerSteamId, int ExpiresInMilliseconds, Nexus.Voice.VoicePeer[] Peers);

public sealed record ServerConnection(string Host, int Port, string Password);

/// <summary>
/// Size is a long, so lengths past int's 2 GB range fit.
/// </summary>
public sealed record ModFile(string Id, string Path, long Size, string Sha256, string Url);

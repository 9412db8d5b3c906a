/* Stand-in for Discord's native Social SDK (discord_partner_sdk), not Discord's code: only the
 * functions the radio's Native.cs calls, written from how DiscordVoiceClient uses them.
 * - Callbacks are queued and run by Discord_RunCallbacks on the thread that calls it.
 * - Sign-in grants a code for the challenge, a token only for that code and its verifier; each
 *   client has its own user id, which its access token names ("discord-stub-access.<id>.<hex>").
 * - Clients of this process that join one lobby secret share that lobby. While a call is
 *   connected each RunCallbacks hands the captured callback a 10 ms, 48 kHz mono tone (the
 *   stand-in microphone); a frame that comes back not silent, from an unmuted client with PTT on,
 *   reaches the other members' received callbacks, and a frame they leave unmuted is "played":
 *   appended to the file NEXUS_DISCORD_PLAYBACK named when that client was created.
 * - Guild voice channels come from the file NEXUS_DISCORD_GUILDS names: "guild channel name" lines. */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *ptr; size_t size; } Text;
typedef struct { void *opaque; } Handle;
typedef struct { void *ptr; size_t size; } IdSpan;
typedef void (*Authorized)(Handle *, Text, Text, void *);
typedef void (*Completed)(Handle *, void *);
typedef void (*LobbyJoined)(Handle *, uint64_t, void *);
typedef void (*TokenGranted)(Handle *, Text, Text, int, int, Text, void *);
typedef void (*Received)(uint64_t, int16_t *, uint64_t, int32_t, uint64_t, bool *, void *);
typedef void (*Captured)(int16_t *, uint64_t, int32_t, uint64_t, void *);
typedef void (*GuildChannels)(Handle *, IdSpan, void *);
typedef void (*GuildSelected)(uint64_t, void *);

enum { FRAMES = 480, MAXIMUM = 64 };
typedef struct { char verifier[48]; } Verifier;
typedef struct { char challenge[24]; } Challenge;
typedef struct { uint64_t client_id; char challenge[24]; } Args;
typedef struct { uint64_t id; char name[128]; } Channel;
typedef struct {
    uint64_t id, application, selected;
    int status;
    bool mute_all, authorized;
    char code[48], code_challenge[24], access[96], playback[4096];
    GuildSelected on_selected;
    void *selected_data;
    double phase;
} Client;
typedef struct {
    Client *client;
    uint64_t lobby;
    int status, mode;
    bool ptt, self_mute;
    Received received; void *received_data;
    Captured captured; void *captured_data;
} Call;
typedef struct {
    int kind; void *callback, *data; bool ok; uint64_t number;
    Text first, second, third; IdSpan span;
} Pending;

static Pending queue[1024];
static int queued;
static char lobbies[MAXIMUM][256];
static int lobby_count;
static Call *calls[MAXIMUM];
static uint64_t next_user = 100000000000000001ULL;

static void enqueue(Pending pending) { if (queued < 1024) queue[queued++] = pending; }
static Text copy_text(const char *value, size_t size) {
    Text text = { malloc(size + 1), size };
    memcpy(text.ptr, value, size); text.ptr[size] = 0;
    return text;
}
static Text text_of(const char *value) { return copy_text(value, strlen(value)); }
static void read_text(Text value, char *buffer, size_t capacity) {
    size_t size = value.size < capacity - 1 ? value.size : capacity - 1;
    if (value.ptr) memcpy(buffer, value.ptr, size);
    buffer[size] = 0;
}
static void random_hex(char *buffer, int length) {
    static const char digits[] = "0123456789abcdef";
    FILE *source = fopen("/dev/urandom", "rb");
    for (int i = 0; i < length; i++) buffer[i] = digits[(source ? fgetc(source) : rand()) & 15];
    buffer[length] = 0;
    if (source) fclose(source);
}
/* PKCE's challenge is a digest of the verifier; FNV-1a stands in for SHA-256 here. */
static void digest(const char *verifier, char *challenge) {
    uint64_t hash = 14695981039346656037ULL;
    for (const char *c = verifier; *c; c++) hash = (hash ^ (unsigned char) *c) * 1099511628211ULL;
    snprintf(challenge, 24, "%016llx", (unsigned long long) hash);
}
/* A result is one allocation whose handle points at itself; the caller copies the handle. */
typedef struct { Handle handle; bool ok; } Result;
static Handle *result(bool ok) {
    Result *value = malloc(sizeof(Result));
    value->handle.opaque = value; value->ok = ok;
    return &value->handle;
}

void Discord_Free(void *pointer) { free(pointer); }
int Discord_Client_GetVersionMajor(void) { return 1; }
int Discord_Client_GetVersionMinor(void) { return 11; }
int Discord_Client_GetVersionPatch(void) { return 24259; }
bool Discord_ClientResult_Successful(Handle *handle) { return ((Result *) handle->opaque)->ok; }
void Discord_ClientResult_Drop(Handle *handle) { free(handle->opaque); handle->opaque = NULL; }

void Discord_Client_Init(Handle *client) {
    Client *value = calloc(1, sizeof(Client));
    value->id = next_user++;
    const char *playback = getenv("NEXUS_DISCORD_PLAYBACK");
    if (playback) snprintf(value->playback, sizeof(value->playback), "%s", playback);
    client->opaque = value;
}
void Discord_Client_Drop(Handle *client) {
    for (int i = 0; i < MAXIMUM; i++) if (calls[i] && calls[i]->client == client->opaque) calls[i]->client = NULL, calls[i]->status = 0;
    free(client->opaque); client->opaque = NULL;
}
void Discord_Client_SetApplicationId(Handle *client, uint64_t id) { ((Client *) client->opaque)->application = id; }
uint64_t Discord_Client_GetApplicationId(Handle *client) { return ((Client *) client->opaque)->application; }
void Discord_Client_Connect(Handle *client) { Client *c = client->opaque; if (c->authorized) c->status = 3; }
void Discord_Client_Disconnect(Handle *client) { ((Client *) client->opaque)->status = 0; }
int Discord_Client_GetStatus(Handle *client) { return client->opaque ? ((Client *) client->opaque)->status : 0; }
void Discord_Client_SetSelfMuteAll(Handle *client, bool mute) { ((Client *) client->opaque)->mute_all = mute; }
void Discord_Client_SetNoiseCancellation(Handle *client, bool enabled) { (void) client; (void) enabled; }
void Discord_Client_GetDefaultCommunicationScopes(Text *scopes) { *scopes = text_of("openid sdk.voice"); }

void Discord_Client_CreateAuthorizationCodeVerifier(Handle *client, Handle *verifier) {
    (void) client;
    Verifier *value = malloc(sizeof(Verifier));
    random_hex(value->verifier, 43);
    verifier->opaque = value;
}
void Discord_AuthorizationCodeVerifier_Challenge(Handle *verifier, Handle *challenge) {
    Challenge *value = malloc(sizeof(Challenge));
    digest(((Verifier *) verifier->opaque)->verifier, value->challenge);
    challenge->opaque = value;
}
void Discord_AuthorizationCodeVerifier_Verifier(Handle *verifier, Text *value) { *value = text_of(((Verifier *) verifier->opaque)->verifier); }
void Discord_AuthorizationCodeVerifier_Drop(Handle *verifier) { free(verifier->opaque); verifier->opaque = NULL; }
void Discord_AuthorizationCodeChallenge_Drop(Handle *challenge) { free(challenge->opaque); challenge->opaque = NULL; }
void Discord_AuthorizationArgs_Init(Handle *args) { args->opaque = calloc(1, sizeof(Args)); }
void Discord_AuthorizationArgs_SetClientId(Handle *args, uint64_t id) { ((Args *) args->opaque)->client_id = id; }
void Discord_AuthorizationArgs_SetScopes(Handle *args, Text scopes) { (void) args; (void) scopes; }
void Discord_AuthorizationArgs_SetCodeChallenge(Handle *args, Handle *challenge) {
    memcpy(((Args *) args->opaque)->challenge, ((Challenge *) challenge->opaque)->challenge, 24);
}
void Discord_AuthorizationArgs_Drop(Handle *args) { free(args->opaque); args->opaque = NULL; }

/* The member "approves" at once: a code is granted for the challenge the arguments carry. */
void Discord_Client_Authorize(Handle *client, Handle *args, Authorized callback, void *free_data, void *data) {
    (void) free_data;
    Client *c = client->opaque; Args *a = args->opaque;
    bool ok = a->challenge[0] != 0;
    if (ok) { random_hex(c->code, 32); memcpy(c->code_challenge, a->challenge, 24); }
    enqueue((Pending) { .kind = 1, .callback = callback, .data = data, .ok = ok, .first = text_of(ok ? c->code : ""), .second = text_of("http://127.0.0.1/callback") });
}
void Discord_Client_AbortAuthorize(Handle *client) { if (client->opaque) ((Client *) client->opaque)->code[0] = 0; }

void Discord_Client_GetToken(Handle *client, uint64_t id, Text code, Text verifier, Text redirect, TokenGranted callback, void *free_data, void *data) {
    (void) id; (void) redirect; (void) free_data;
    Client *c = client->opaque;
    char given[48], proof[48], challenge[24];
    read_text(code, given, sizeof(given)); read_text(verifier, proof, sizeof(proof)); digest(proof, challenge);
    bool ok = c->code[0] && strcmp(given, c->code) == 0 && strcmp(challenge, c->code_challenge) == 0;
    if (ok) {
        char secret[33]; random_hex(secret, 32);
        snprintf(c->access, sizeof(c->access), "discord-stub-access.%llu.%s", (unsigned long long) c->id, secret);
        c->code[0] = 0;
    }
    enqueue((Pending) { .kind = 2, .callback = callback, .data = data, .ok = ok, .first = text_of(ok ? c->access : ""), .second = text_of(""), .third = text_of("openid sdk.voice identify") });
}
void Discord_Client_UpdateToken(Handle *client, int type, Text token, Completed callback, void *free_data, void *data) {
    (void) type; (void) free_data;
    Client *c = client->opaque;
    char given[96]; read_text(token, given, sizeof(given));
    c->authorized = c->access[0] && strcmp(given, c->access) == 0;
    enqueue((Pending) { .kind = 3, .callback = callback, .data = data, .ok = c->authorized });
}

void Discord_Client_CreateOrJoinLobby(Handle *client, Text secret, LobbyJoined callback, void *free_data, void *data) {
    (void) client; (void) free_data;
    char value[256]; read_text(secret, value, sizeof(value));
    int lobby = 0;
    while (lobby < lobby_count && strcmp(lobbies[lobby], value) != 0) lobby++;
    if (lobby == lobby_count && lobby_count < MAXIMUM) strcpy(lobbies[lobby_count++], value);
    enqueue((Pending) { .kind = 4, .callback = callback, .data = data, .ok = lobby < MAXIMUM && value[0], .number = 1000 + (uint64_t) lobby });
}

bool Discord_Client_StartCallWithAudioCallbacks(Handle *client, uint64_t lobby, Received received, void *received_free, void *received_data,
                                               Captured captured, void *captured_free, void *captured_data, Handle *call) {
    (void) received_free; (void) captured_free;
    if (lobby < 1000 || lobby >= 1000 + (uint64_t) lobby_count) return false;
    for (int i = 0; i < MAXIMUM; i++) if (!calls[i]) {
        calls[i] = calloc(1, sizeof(Call));
        *calls[i] = (Call) { client->opaque, lobby, 4, 0, false, false, received, received_data, captured, captured_data };
        call->opaque = calls[i];
        return true;
    }
    return false;
}
void Discord_Client_EndCalls(Handle *client, void *callback, void *free_data, void *data) {
    (void) callback; (void) free_data; (void) data;
    for (int i = 0; i < MAXIMUM; i++) if (calls[i] && calls[i]->client == client->opaque) calls[i]->status = 0;
}
void Discord_Call_Drop(Handle *call) {
    for (int i = 0; i < MAXIMUM; i++) if (calls[i] == call->opaque) { free(calls[i]); calls[i] = NULL; }
    call->opaque = NULL;
}
void Discord_Call_GetParticipants(Handle *call, IdSpan *participants) {
    Call *self = call->opaque;
    uint64_t *ids = malloc(sizeof(uint64_t) * MAXIMUM);
    size_t count = 0;
    for (int i = 0; i < MAXIMUM; i++) if (calls[i] && calls[i]->status == 4 && calls[i]->lobby == self->lobby) ids[count++] = calls[i]->client->id;
    *participants = (IdSpan) { ids, count };
}
int Discord_Call_GetStatus(Handle *call) { return ((Call *) call->opaque)->status; }
void Discord_Call_SetAudioMode(Handle *call, int mode) { ((Call *) call->opaque)->mode = mode; }
void Discord_Call_SetPTTActive(Handle *call, bool active) { ((Call *) call->opaque)->ptt = active; }
void Discord_Call_SetSelfMute(Handle *call, bool mute) { ((Call *) call->opaque)->self_mute = mute; }

/* Guild channels: "guild channel name" per line of the file NEXUS_DISCORD_GUILDS names. */
static int find_channels(uint64_t guild, uint64_t channel, Channel *found, int capacity) {
    const char *path = getenv("NEXUS_DISCORD_GUILDS");
    FILE *file = path ? fopen(path, "r") : NULL;
    int count = 0;
    unsigned long long g, c; char name[128];
    while (file && count < capacity && fscanf(file, "%llu %llu %127[^\n]", &g, &c, name) == 3)
        if ((guild && g == guild) || (channel && c == channel)) { found[count].id = c; strcpy(found[count].name, name); count++; }
    if (file) fclose(file);
    return count;
}
void Discord_Client_GetDiscordClientGuildVoiceChannels(Handle *client, uint64_t guild, GuildChannels callback, void *free_data, void *data) {
    (void) client; (void) free_data;
    Channel found[64];
    int count = find_channels(guild, 0, found, 64);
    Handle *handles = malloc(sizeof(Handle) * (count ? count : 1));
    for (int i = 0; i < count; i++) { handles[i].opaque = malloc(sizeof(Channel)); *(Channel *) handles[i].opaque = found[i]; }
    enqueue((Pending) { .kind = 5, .callback = callback, .data = data, .ok = count > 0, .span = { handles, (size_t) count } });
}
uint64_t Discord_GuildChannel_Id(Handle *channel) { return ((Channel *) channel->opaque)->id; }
void Discord_GuildChannel_Name(Handle *channel, Text *name) { *name = text_of(((Channel *) channel->opaque)->name); }
void Discord_GuildChannel_Drop(Handle *channel) { free(channel->opaque); channel->opaque = NULL; }
void Discord_Client_SetDiscordClientVoiceChannelSelectedCallback(Handle *client, GuildSelected callback, void *free_data, void *data) {
    (void) free_data;
    Client *c = client->opaque;
    c->on_selected = callback; c->selected_data = data;
}
static void select_channel(Client *c, uint64_t channel) {
    c->selected = channel;
    if (c->on_selected) enqueue((Pending) { .kind = 6, .callback = (void *) c->on_selected, .data = c->selected_data, .number = channel });
}
void Discord_Client_JoinDiscordClientGuildVoiceChannel(Handle *client, uint64_t channel, bool force, Completed callback, void *free_data, void *data) {
    (void) force; (void) free_data;
    Channel found[1];
    bool ok = find_channels(0, channel, found, 1) == 1;
    if (ok) select_channel(client->opaque, channel);
    enqueue((Pending) { .kind = 3, .callback = callback, .data = data, .ok = ok });
}
void Discord_Client_LeaveDiscordClientGuildVoiceChannel(Handle *client, uint64_t channel, Completed callback, void *free_data, void *data) {
    (void) free_data;
    Client *c = client->opaque;
    bool ok = c->selected == channel && channel != 0;
    if (ok) select_channel(c, 0);
    enqueue((Pending) { .kind = 3, .callback = callback, .data = data, .ok = ok });
}

/* One 10 ms microphone frame per connected call, then what it may send to the lobby. */
static void run_audio(void) {
    for (int i = 0; i < MAXIMUM; i++) {
        Call *sender = calls[i];
        if (!sender || sender->status != 4 || !sender->client) continue;
        int16_t frame[FRAMES];
        for (int s = 0; s < FRAMES; s++) frame[s] = (int16_t) (8000 * sin(sender->client->phase + 2 * M_PI * 440 * s / 48000));
        sender->client->phase = fmod(sender->client->phase + 2 * M_PI * 440 * FRAMES / 48000, 2 * M_PI);
        sender->captured(frame, FRAMES, 48000, 1, sender->captured_data);
        bool silent = true;
        for (int s = 0; s < FRAMES; s++) if (frame[s]) silent = false;
        if (silent || sender->client->mute_all || sender->self_mute || !sender->ptt) continue;
        for (int j = 0; j < MAXIMUM; j++) {
            Call *receiver = calls[j];
            if (!receiver || j == i || receiver->status != 4 || receiver->lobby != sender->lobby || !receiver->client) continue;
            int16_t copy[FRAMES]; bool mute = false;
            memcpy(copy, frame, sizeof(copy));
            receiver->received(sender->client->id, copy, FRAMES, 48000, 1, &mute, receiver->received_data);
            if (mute || !receiver->client->playback[0]) continue;
            FILE *file = fopen(receiver->client->playback, "ab");
            if (file) { fwrite(copy, sizeof(int16_t), FRAMES, file); fclose(file); }
        }
    }
}

void Discord_RunCallbacks(void) {
    int count = queued;
    Pending current[1024];
    memcpy(current, queue, sizeof(Pending) * count);
    queued = 0;
    for (int i = 0; i < count; i++) {
        Pending p = current[i];
        switch (p.kind) {
        case 1: ((Authorized) p.callback)(result(p.ok), p.first, p.second, p.data); break;
        case 2: ((TokenGranted) p.callback)(result(p.ok), p.first, p.second, 1, 604800, p.third, p.data); break;
        case 3: ((Completed) p.callback)(result(p.ok), p.data); break;
        case 4: ((LobbyJoined) p.callback)(result(p.ok), p.number, p.data); break;
        case 5: ((GuildChannels) p.callback)(result(p.ok), p.span, p.data); break;
        case 6: ((GuildSelected) p.callback)(p.number, p.data); break;
        }
    }
    run_audio();
}

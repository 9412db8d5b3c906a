/*
 * Moves the signed-in client into and out of an existing Discord guild voice channel through the
 * native SDK, separately from the lobby calls. JoinGuildVoiceAsync first requests the guild's
 * voice channel list and continues only if the target channel is in it, then asks the SDK to join;
 * LeaveGuildVoiceAsync asks it to leave. Each request carries the current guildOperation number as
 * callback data. OnGuildChannels and OnGuildAction complete the shared completion source only
 * while that number still matches, so late replies are dropped. SelectedGuildChannelId changes
 * only through the SDK's channel-selected callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Nexus.Voice;

public sealed partial class DiscordVoiceClient
{
    public ulong SelectedGuildChannelId { get; private set; }
    public event Action<ulong>? GuildChannelChanged;

    private void InitializeGuildVoice()
    {
        // The delegates are kept in fields so they stay referenced for as long as the native
        // client holds them as callbacks.
        guildChannelsCallback = OnGuildChannels;
        guildActionCallback = OnGuildAction;
        guildSelectedCallback = (channel, _) =>
        {
            if (disposed) return;
            SelectedGuildChannelId = channel;
            try { GuildChannelChanged?.Invoke(channel); } catch { /* the event stays below the native callback boundary */ }
        };
        Native.Discord_Client_SetDiscordClientVoiceChannelSelectedCallback(ref client, guildSelectedCallback, 0, 0);
    }

    /// <summary>Rejoins a real Discord guild voice channel without creating or calling an invite link.</summary>
    public async Task<string> JoinGuildVoiceAsync(GuildVoiceTarget target, CancellationToken ct)
    {
        CheckThread();
        if (!IsReady) throw new InvalidOperationException("Connectez votre compte Discord avant de rejoindre le salon.");
        // A non-zero guildOperation marks a join or leave in flight, so a second request is
        // refused instead of overwriting the shared completion sources.
        if (guildOperation != 0) throw new InvalidOperationException("Une connexion au salon Discord est déjà en cours.");
        var ids = target.Validate();
        // Any lobby call is ended before the guild channel is joined.
        StopCall();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 20-second budget, linked to the caller's token, covers both the channel listing and
        // the join.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        guildOperation = ++nextOperation;
        try
        {
            guildChannels = Completion<IReadOnlyDictionary<ulong, string>>();
            Native.Discord_Client_GetDiscordClientGuildVoiceChannels(ref client, ids.Guild, guildChannelsCallback, 0, (IntPtr)guildOperation);
            var channels = await guildChannels.Task.WaitAsync(timeout.Token);
            // After each await, CheckThread confirms the continuation is back on the owner thread
            // and the client was not disposed before more SDK calls are made.
            CheckThread(); timeout.Token.ThrowIfCancellationRequested();
            // The join is only attempted for a channel id that appears in the listing, and the
            // name from the listing is what the method returns.
            if (!channels.TryGetValue(ids.Channel, out var name)) throw new InvalidOperationException("Salon vocal introuvable dans ce serveur Discord, ou accès refusé. Vérifiez vos permissions et ouvrez Discord sur ce PC.");

            guildAction = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Native.Discord_Client_JoinDiscordClientGuildVoiceChannel(ref client, ids.Channel, false, guildActionCallback, 0, (IntPtr)guildOperation);
            await guildAction.Task.WaitAsync(timeout.Token);
            CheckThread(); timeout.Token.ThrowIfCancellationRequested();
            return name;
        }
        finally { guildOperation = 0; guildChannels = null; guildAction = null; }
    }

    public async Task LeaveGuildVoiceAsync(CancellationToken ct)
    {
        CheckThread();
        // Returns when no guild channel is selected; SelectedGuildChannelId is not cleared here
        // but by the selected-channel callback.
        if (SelectedGuildChannelId == 0) return;
        if (guildOperation != 0) throw new InvalidOperationException("Attendez la fin de la connexion Discord.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        guildOperation = ++nextOperation;
        try
        {
            guildAction = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Native.Discord_Client_LeaveDiscordClientGuildVoiceChannel(ref client, SelectedGuildChannelId, guildActionCallback, 0, (IntPtr)guildOperation);
            await guildAction.Task.WaitAsync(timeout.Token);
        }
        finally { guildOperation = 0; guildAction = null; }
    }

    private void OnGuildAction(IntPtr result, IntPtr data)
    {
        try
        {
            var ok = Native.Result(result);
            // Native.Result is evaluated before the staleness check, so it runs for every reply;
            // replies tagged with another number, or arriving after the operation ended, are
            // ignored.
            if (disposed || guildOperation == 0 || data != (IntPtr)guildOperation) return;
            if (ok) guildAction?.TrySetResult();
            else guildAction?.TrySetException(new InvalidOperationException("Discord a refusé le changement de salon. Ouvrez Discord et vérifiez l’accès vocal ; la conversation existante n’est pas forcée."));
        }
        catch { guildAction?.TrySetException(new InvalidOperationException("Réponse Discord invalide pendant le changement de salon.")); }
    }

    private void OnGuildChannels(IntPtr result, Native.IdSpan channels, IntPtr data)
    {
        try
        {
            var ok = Native.Result(result);
            if (disposed || guildOperation == 0 || data != (IntPtr)guildOperation) return;
            // A failed result, more than 1000 entries, or a null array with a non-zero size throws
            // into the catch below, which faults the pending listing.
            if (!ok || channels.Size > 1000 || (channels.Size > 0 && channels.Ptr == 0)) throw new InvalidDataException();
            var mapped = new Dictionary<ulong, string>();
            for (var i = 0; i < (int)channels.Size; i++)
            {
                // Entries are read as consecutive Handle structs, entry i at Ptr + i ×
                // SizeOf<Handle>; if an id repeats, the last name read wins.
                var channel = Marshal.PtrToStructure<Native.Handle>(channels.Ptr + i * Marshal.SizeOf<Native.Handle>());
                var id = Native.Discord_GuildChannel_Id(ref channel);
                Native.Discord_GuildChannel_Name(ref channel, out var text);
                mapped[id] = Native.Take(text);
            }
            guildChannels?.TrySetResult(mapped);
        }
        catch { guildChannels?.TrySetException(new InvalidOperationException("Liste des salons vocaux indisponible. Ouvrez Discord et vérifiez les autorisations de l’application NEXUS.")); }
        finally
        {
            // The finally also runs for ignored stale replies, so the native array is freed
            // whenever Ptr is non-zero; individual channel handles are dropped only within the
            // 1000 cap.
            if (channels.Ptr != 0)
            {
                if (channels.Size <= 1000) for (var i = 0; i < (int)channels.Size; i++)
                { var channel = Marshal.PtrToStructure<Native.Handle>(channels.Ptr + i * Marshal.SizeOf<Native.Handle>()); Native.Discord_GuildChannel_Drop(ref channel); }
                Native.Discord_Free(channels.Ptr);
            }
        }
    }
}

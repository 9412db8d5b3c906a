/*
 * Declares Cdecl P/Invoke bindings to the native discord_partner_sdk library, the sequential
 * structs that mirror its opaque handles, length-prefixed strings and ID spans, and the delegate
 * signatures it calls back into. Natively returned text flows through Read, or through Take when
 * the buffer must also be released with Discord_Free. Callback result pointers flow through
 * Result, which reports success and drops the result handle in one step. Managed strings go the
 * other way through Input, which owns an unmanaged UTF-8 copy until it is disposed.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace Nexus.Voice;
internal static class Native
{
    /// <summary>
    /// Library name shared by every DllImport below; the runtime resolves it to the platform's file
    /// naming and extension.
    /// </summary>
    private const string Dll = "discord_partner_sdk";
    /// <summary>
    /// A pointer plus a byte count, not a null-terminated string, so Read uses Size as the UTF-8
    /// byte length rather than scanning for a terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Text { public IntPtr Ptr; public nuint Size; }
    /// <summary>
    /// One opaque native pointer; the code passes it by ref, so native functions receive the
    /// address of this field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Handle { public IntPtr Opaque; }
    /// <summary>
    /// Same pointer-plus-count layout as Text, used for the channel list in GuildChannels and for
    /// call participants.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct IdSpan { public IntPtr Ptr; public nuint Size; }
    /// <summary>
    /// Callback signatures; an IntPtr named result is a pointer to a result handle, which Result
    /// reads and drops. A delegate marshaled to native code must stay reachable on the managed side
    /// for as long as native code may invoke it, or the garbage collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void GuildChannels(IntPtr result, IdSpan channels, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void GuildSelected(ulong channelId, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Authorized(IntPtr result, Text code, Text redirect, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Completed(IntPtr result, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Lobby(IntPtr result, ulong id, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Token(IntPtr result, Text access, Text refresh, int type, int expires, Text scopes, IntPtr data);
    /// <summary>
    /// Audio arrives as a raw samples pointer with frame count, rate and channel count; shouldMute
    /// is passed as a bare pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Received(ulong userId, IntPtr samples, ulong frames, int rate, ulong channels, IntPtr shouldMute, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Captured(IntPtr samples, ulong frames, int rate, ulong channels, IntPtr data);

    /// <summary>
    /// Asynchronous calls follow one pattern: a callback delegate, a free pointer and a data
    /// pointer that is handed back to the callback.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_GetDiscordClientGuildVoiceChannels(ref Handle client, ulong guildId, GuildChannels callback, IntPtr free, IntPtr data);
    /// <summary>
    /// Booleans are marshaled as one byte (I1) because the default .NET marshaling for bool is a
    /// four-byte value.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_JoinDiscordClientGuildVoiceChannel(ref Handle client, ulong channelId, [MarshalAs(UnmanagedType.I1)] bool force, Completed callback, IntPtr free, IntPtr data);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_LeaveDiscordClientGuildVoiceChannel(ref Handle client, ulong channelId, Completed callback, IntPtr free, IntPtr data);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_SetDiscordClientVoiceChannelSelectedCallback(ref Handle client, GuildSelected callback, IntPtr free, IntPtr data);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern ulong Discord_GuildChannel_Id(ref Handle channel);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_GuildChannel_Name(ref Handle channel, out Text value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_GuildChannel_Drop(ref Handle channel);
    /// <summary>
    /// Releases native buffers; Take calls it after copying the string out.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Free(IntPtr ptr);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_RunCallbacks();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int Discord_Client_GetVersionMajor();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int Discord_Client_GetVersionMinor();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int Discord_Client_GetVersionPatch();
    /// <summary>
    /// Init fills the caller's Handle; the matching Drop releases it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_Init(ref Handle client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_Drop(ref Handle client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_SetApplicationId(ref Handle client, ulong id);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern ulong Discord_Client_GetApplicationId(ref Handle client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_Connect(ref Handle client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_Disconnect(ref Handle client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int Discord_Client_GetStatus(ref Handle client);
    /// <summary>
    /// Out strings like this one are natively owned buffers, read with Read or Take.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_GetDefaultCommunicationScopes(out Text scopes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_CreateAuthorizationCodeVerifier(ref Handle client, out Handle verifier);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationCodeVerifier_Challenge(ref Handle verifier, out Handle challenge);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationCodeVerifier_Verifier(ref Handle verifier, out Text value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationCodeVerifier_Drop(ref Handle verifier);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationCodeChallenge_Drop(ref Handle challenge);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationCodeChallenge_Challenge(ref Handle challenge, out Text value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationArgs_Init(out Handle args);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationArgs_SetClientId(ref Handle args, ulong id);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationArgs_SetScopes(ref Handle args, Text scopes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationArgs_SetCodeChallenge(ref Handle args, ref Handle challenge);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_AuthorizationArgs_Drop(ref Handle args);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_Authorize(ref Handle client, ref Handle args, Authorized callback, IntPtr free, IntPtr data);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_AbortAuthorize(ref Handle client);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_GetToken(ref Handle client, ulong id, Text code, Text verifier, Text redirect, Token callback, IntPtr free, IntPtr data);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_UpdateToken(ref Handle client, int type, Text token, Completed callback, IntPtr free, IntPtr data);
    /// <summary>
    /// Return value also marshaled as a one-byte bool.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool Discord_ClientResult_Successful(ref Handle result);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_ClientResult_Drop(ref Handle result);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_CreateOrJoinLobby(ref Handle client, Text secret, Lobby callback, IntPtr free, IntPtr data);
    /// <summary>
    /// Reports success as a bool and writes the new call handle through the out parameter.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool Discord_Client_StartCallWithAudioCallbacks(ref Handle client, ulong lobbyId, Received received, IntPtr receivedFree, IntPtr receivedData, Captured captured, IntPtr capturedFree, IntPtr capturedData, out Handle call);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_EndCalls(ref Handle client, IntPtr callback, IntPtr free, IntPtr data);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_SetSelfMuteAll(ref Handle client, [MarshalAs(UnmanagedType.I1)] bool mute);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Client_SetNoiseCancellation(ref Handle client, [MarshalAs(UnmanagedType.I1)] bool enabled);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Call_Drop(ref Handle call);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Call_GetParticipants(ref Handle call, out IdSpan participants);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int Discord_Call_GetStatus(ref Handle call);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Call_SetAudioMode(ref Handle call, int mode);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Call_SetPTTActive(ref Handle call, [MarshalAs(UnmanagedType.I1)] bool active);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void Discord_Call_SetSelfMute(ref Handle call, [MarshalAs(UnmanagedType.I1)] bool mute);

    /// <summary>
    /// Copies a native UTF-8 span into a managed string. For example, Size 5 pointing at the bytes
    /// of "hello" yields "hello"; Size 0 returns an empty string without dereferencing Ptr.
    /// </summary>
    internal static string Read(Text value)
    {
        // The 64 KiB cap also keeps the (int) cast below in range, and a nonzero size with a zero
        // pointer is rejected before any read.
        if (value.Size > 64 * 1024 || (value.Size != 0 && value.Ptr == 0))
            throw new InvalidDataException("Réponse Discord invalide.");
        return value.Size == 0 ? "" : Marshal.PtrToStringUTF8(value.Ptr, (int)value.Size)!;
    }
    /// <summary>
    /// The finally block hands the pointer to Discord_Free even when Read throws, so a rejected
    /// buffer is still released.
    /// </summary>
    internal static string Take(Text value)
    {
        try { return Read(value); }
        finally { Discord_Free(value.Ptr); }
    }
    /// <summary>
    /// A zero pointer counts as failure and makes no native call.
    /// </summary>
    internal static bool Result(IntPtr pointer)
    {
        if (pointer == 0) return false;
        // Copies the Handle struct stored at the pointer so it can be passed by ref to the native
        // calls.
        var value = Marshal.PtrToStructure<Handle>(pointer);
        // The result is dropped whether or not the success query throws, so after Result returns
        // the handle must not be used again.
        try { return Discord_ClientResult_Successful(ref value); }
        finally { Discord_ClientResult_Drop(ref value); }
    }
    /// <summary>
    /// Owns an unmanaged UTF-8 copy of a managed string for passing as Text; keep it alive, for
    /// example with a using block, until the native call that reads Value has returned.
    /// </summary>
    internal sealed class Input : IDisposable
    {
        /// <summary>
        /// A public field so callers can pass Value directly by value to native functions.
        /// </summary>
        public Text Value;
        public Input(string value) => Value = new()
        {
            Ptr = Marshal.StringToCoTaskMemUTF8(value),
            // Taille UTF-8 sans terminateur, contrairement à l’octet ajouté par .NET.
            Size = (nuint)Encoding.UTF8.GetByteCount(value)
        };
        /// <summary>
        /// Resetting Value to default makes a second Dispose pass a zero pointer, which
        /// FreeCoTaskMem ignores.
        /// </summary>
        public void Dispose() { Marshal.FreeCoTaskMem(Value.Ptr); Value = default; }
    }
}

/*
 * Turns a server-supplied roster of players into a short-lived routing snapshot for one listener,
 * then decides for each sender whether that voice is heard, by radio or by proximity, and at what
 * gain and stereo pan. A snapshot is built once with FromAuthorizedRoster. It is checked for
 * freshness on every Route and MayTransmit call, so a stale snapshot silences everything.
 * VoiceSpatialDsp.Balance applies a pan in the same -1..1 range to interleaved 16-bit stereo
 * samples.
 */
namespace Nexus.Voice;
using System; using System.Collections.Generic; using System.Linq; using System.Collections.ObjectModel; using System.IO; using System.Runtime.InteropServices; using System.Text; using System.Text.Json; using System.Text.Json.Serialization; using System.Text.RegularExpressions;
/// <summary>
/// DiscordId may arrive as a JSON number or a quoted string. Positions, heading, range and radios
/// are only checked later, by Valid, when a snapshot is built.
/// </summary>
public sealed record VoicePeer([property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]ulong DiscordId,string SteamId,string World,double X,double Y,double Z,double Heading,bool Alive,bool CanSpeak,bool CanHear,bool DirectPressed,bool SwPressed,bool LrPressed,double SpeakRange,RadioEndpoint ShortRadio,RadioEndpoint LongRadio);
public enum VoiceEffect{Natural=0, Radio=1}
public readonly record struct VoiceRoute(bool Audible,VoiceEffect Effect,float Gain,float Pan){
public static VoiceRoute Silent=>new(false,VoiceEffect.Natural,0,0);}
public sealed class VoiceRoutingSnapshot{
    /// <summary>
    /// The count is checked before each insert, so a roster with a 26th entry throws.
    /// </summary>
    public const int MaximumPeers=25;
    public string SessionId{get;}public string ListenerSteamId{get;}public VoicePeer Listener{get;}public IReadOnlyDictionary<ulong,VoicePeer> Peers{get;}
    public long ExpiresAtTicks{get;}public long CreatedAtTicks{get;}
    private VoiceRoutingSnapshot(string session,string steam,VoicePeer listener,Dictionary<ulong,VoicePeer> peers,long now,long expires){SessionId=session;ListenerSteamId=steam;Listener=listener;Peers=new ReadOnlyDictionary<ulong,VoicePeer>(peers);CreatedAtTicks=now;ExpiresAtTicks=expires;}
    /// <summary>
    /// Ticks are the caller's clock, and ttl is added as milliseconds. For example, now=1000 with a
    /// ttl of 1.5 s gives an expiry of 2500. A repeated DiscordId or SteamId rejects the whole
    /// roster. The listener must appear in it, and an overflow in the checked sum throws.
    /// </summary>
    public static VoiceRoutingSnapshot FromAuthorizedRoster(string session,string listenerSteam,IEnumerable<VoicePeer> roster,TimeSpan ttl,long now){if(session is null||!Regex.IsMatch(session,"\\A[a-f0-9]{32,64}\\z")||!SteamId(listenerSteam)||ttl<=TimeSpan.Zero||ttl>TimeSpan.FromSeconds(2)||now<0)throw new InvalidDataException("Session radio serveur invalide.");if(roster is null)throw new InvalidDataException("Liste des joueurs radio absente.");var peers=new Dictionary<ulong,VoicePeer>();var steamIds=new HashSet<string>(StringComparer.Ordinal);VoicePeer listener=null;foreach(var p in roster){if(peers.Count>=MaximumPeers||p is null||!Valid(p)||!peers.TryAdd(p.DiscordId,p)||!steamIds.Add(p.SteamId))throw new InvalidDataException("Liste des joueurs radio invalide ou dupliquée.");if(p.SteamId==listenerSteam)listener=p;}if(listener is null)throw new InvalidDataException("Votre personnage n’est pas autorisé dans cette session radio.");return new(session,listenerSteam,listener,peers,now,checked(now+(long)ttl.TotalMilliseconds));}
    /// <summary>
    /// Coordinates must be finite and within ±1,000,000. Heading must be within 0..360 and
    /// SpeakRange within 0..100. Both radio endpoints must be present and valid.
    /// </summary>
    static bool SteamId(string value)=>value is not null&&Regex.IsMatch(value,"\\A7656119[0-9]{10}\\z");static bool Valid(VoicePeer p)=>p.DiscordId>0&&SteamId(p.SteamId)&&p.World is not null&&Regex.IsMatch(p.World,"\\A[a-zA-Z0-9_]{1,64}\\z")&&new[]{p.X,p.Y,p.Z}.All(n=>double.IsFinite(n)&&Math.Abs(n)<=1000000)&&double.IsFinite(p.Heading)&&p.Heading>=0&&p.Heading<=360&&double.IsFinite(p.SpeakRange)&&p.SpeakRange>=0&&p.SpeakRange<=100&&p.ShortRadio is not null&&p.LongRadio is not null&&p.ShortRadio.Valid()&&p.LongRadio.Valid();
    /// <summary>
    /// The window is half-open, so in the example above the snapshot is already stale at 2500.
    /// </summary>
    public bool Fresh(long now)=>now>=CreatedAtTicks&&now<ExpiresAtTicks;
    /// <summary>
    /// The same channel must be pressed both in the frame and in the snapshot. directPressed lets
    /// the caller stand in for the frame's direct key, but the snapshot must still allow direct
    /// speech.
    /// </summary>
    public bool MayTransmit(GameVoiceFrame frame,long now,bool directPressed=false){return Fresh(now)&&frame is not null&&frame.SteamId==ListenerSteamId&&frame.World==Listener.World&&Listener.Alive&&Listener.CanSpeak&&frame.Alive&&frame.CanSpeak&&frame.VoiceVolume>0&&(((directPressed||frame.DirectPressed)&&Listener.DirectPressed)||(frame.SwPressed&&Listener.SwPressed)||(frame.LrPressed&&Listener.LrPressed));}
    /// <summary>
    /// The listener's own entry, other worlds, dead or muted senders and unknown Discord ids all
    /// route to silence.
    /// </summary>
    public VoiceRoute Route(ulong sender,long now,double? listenerHeading=null){if(!Fresh(now)||!Listener.Alive||!Listener.CanHear||!Peers.TryGetValue(sender,out var source)||source.SteamId==ListenerSteamId||!source.Alive||!source.CanSpeak||source.World!=Listener.World)return VoiceRoute.Silent;
        double dx=source.X-Listener.X,dy=source.Y-Listener.Y,dz=source.Z-Listener.Z,distance=Math.Sqrt(dx*dx+dy*dy+dz*dz);
        var shortRoute=source.SwPressed?RadioRoute(source.ShortRadio,distance):VoiceRoute.Silent; var longRoute=source.LrPressed?RadioRoute(source.LongRadio,distance):VoiceRoute.Silent;
        // The louder radio wins, and on a tie the short radio is kept.
        if(shortRoute.Audible||longRoute.Audible)return shortRoute.Gain>=longRoute.Gain?shortRoute:longRoute;
        // If a radio key is pressed but no radio is audible, the sender can still be heard
        // naturally when close enough.
        if(!source.DirectPressed&&!source.SwPressed&&!source.LrPressed)return VoiceRoute.Silent;
        float gain=ProximityPolicy.Gain(distance,source.SpeakRange,TimeSpan.Zero,true); if(gain<=0)return VoiceRoute.Silent;
    // A live heading overrides the snapshot's only when it is finite and within 0..360.
    double heading=listenerHeading is double live&&double.IsFinite(live)&&live is>=0 and<=360 ? live : Listener.Heading;
    // Atan2(dx,dy) measures the angle from +Y toward +X. With a sender at dx=10, dy=0 and heading
    // 0, the pan is sin(π/2)=1, full right. At heading 90 it is 0, centred. A sender straight
    // behind also gives 0.
    double relative=(Math.Atan2(dx,dy)-heading*Math.PI/180);
    // Le son vient de l'autre personnage; inverser la convention coupait ou doublait le casque.
    return new VoiceRoute(true,VoiceEffect.Natural,gain,(float)Math.Sin(relative));}
    /// <summary>
    /// The transmitter's own range is compared with the same 3D distance used for proximity.
    /// </summary>
    private VoiceRoute RadioRoute(RadioEndpoint transmitter,double distance){if(!transmitter.Enabled||distance>transmitter.Range)return VoiceRoute.Silent;var shortMatch=MatchReceiver(transmitter,Listener.ShortRadio);var longMatch=MatchReceiver(transmitter,Listener.LongRadio);return shortMatch.Gain>=longMatch.Gain?shortMatch:longMatch;}
    /// <summary>
    /// The transmit frequency falls back to the main one when empty. A match on the receiver's main
    /// frequency uses Stereo, then the additional frequency uses AdditionalStereo. A Stereo value
    /// of 1 maps to pan -1, 2 maps to +1, and any other non-negative value maps to centre.
    /// </summary>
    private static VoiceRoute MatchReceiver(RadioEndpoint transmitter,RadioEndpoint receiver){if(!receiver.Enabled||receiver.Volume<=0||transmitter.Encryption!=receiver.Encryption)return VoiceRoute.Silent;var frequency=RadioEndpoint.Normalize(transmitter.TransmitFrequency==""?transmitter.Frequency:transmitter.TransmitFrequency);int stereo=receiver.NormalizedFrequency()==frequency?receiver.Stereo : receiver.AdditionalFrequency!=""&&RadioEndpoint.Normalize(receiver.AdditionalFrequency)==frequency?receiver.AdditionalStereo : -1;return stereo<0?VoiceRoute.Silent:new VoiceRoute(true,VoiceEffect.Radio,receiver.Volume,stereo==1?-1:stereo==2?1:0);}}
public static class VoiceSpatialDsp{public static void Balance(Span<short> samples,int channels,float pan){
        if(channels!=2)return;
        // A non-finite pan mutes the buffer rather than passing sound through unbalanced.
        if(!float.IsFinite(pan)){samples.Clear();return;}
        pan=Math.Clamp(pan,-1,1);
        // Only the far side is attenuated. A pan of 0.5 gives a left gain of 0.5 and a right gain
        // of 1.
        float leftGain=1-Math.Max(0,pan),rightGain=1+Math.Min(0,pan);
        // Samples are interleaved left/right, and an odd trailing sample is left untouched. Both
        // gains are within 0..1, so the products stay within short range.
        for(int i=0;i+1<samples.Length;i+=2){samples[i]=(short)(samples[i]*leftGain);samples[i+1]=(short)(samples[i+1]*rightGain);}}}

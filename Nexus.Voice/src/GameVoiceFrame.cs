/*
 * Reads voice frames that another process writes into a named shared-memory block, and turns them
 * into checked GameVoiceFrame values. GameBridge creates the block, writes a header with the value
 * Magic, its own process id and a heartbeat tick, and on each Poll refreshes that heartbeat and a
 * ready flag. It then copies the payload under a generation counter, rejecting a frame that is
 * odd, stale or changed during the copy. Next it checks the writer's process and parses the
 * tab-separated text with GameVoiceFrame.Parse. State always holds a readable reason for the last
 * result, and a null return means no frame may be used.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Nexus.Voice;

/// <summary>
/// Field order matches tab positions 1 to 15 of a frame line; DirectPressed comes from the optional
/// sixteenth field and is false when it is absent.
/// </summary>
public sealed record GameVoiceFrame(
    string SteamId, string World, bool Alive, bool CanSpeak, bool SwPressed, bool LrPressed,
    string SwFrequency, string LrFrequency, double X, double Y, double Z, double Heading,
    double VoiceVolume, double SpeakRange, bool DirectPressed = false
) {
    /// <summary>
    /// Needs every gate at once: a frame with Alive and SwPressed true but VoiceVolume 0 gives
    /// false.
    /// </summary>
    public bool RadioPressed =>
        Alive && CanSpeak && VoiceVolume > 0 && (SwPressed || LrPressed);
    /// <summary>
    /// Expected line: "FRAME", a 17-digit id with a fixed prefix, a world name, four 0/1 flags
    /// (alive, can speak, short, long), two frequencies, six numbers (X, Y, Z, heading, volume,
    /// range) and an optional 0/1 direct flag.
    /// </summary>
    public static GameVoiceFrame? Parse(string text) {
        if (text.Length > 3500) return null;
        string[] part = text.Split('\t');
        // Field 15 is only tested when 16 fields exist, and fields 3 to 6 must each be exactly "0"
        // or "1".
        if (part.Length is not (15 or 16)
            || part[0] != "FRAME" || !Regex.IsMatch(part[1], @"\A7656119[0-9]{10}\z")
            || !Regex.IsMatch(part[2], @"\A[a-zA-Z0-9_]{1,64}\z")
            || part.Length == 16 && part[15] is not ("0" or "1")
            || part.Skip(3).Take(4).Any(x => x is not ("0" or "1"))) return null;
        // A pressed radio must have a frequency: SwPressed "1" with an empty short frequency
        // returns null, while an empty frequency on an unpressed radio is allowed.
        if (!IsFrequency(part[7]) || !IsFrequency(part[8]) || (part[5] == "1" && part[7] == "" || part[6] == "1" && part[8] == "")) return null;
        double[] v = new double[6];
        // Each of the six numbers must parse with invariant culture and be finite, so "NaN",
        // "Infinity" or "1,5" reject the whole frame.
        for (int i = 0; i < 6; i++) if (!double.TryParse(part[i + 9], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) || !double.IsFinite(v[i])) return null;
        // Coordinates must stay within ±1,000,000, heading in 0–360, volume in 0–1 and speak range
        // in 0–100, all bounds inclusive.
        if (v.Take(3).Any(n => Math.Abs(n) > 1_000_000) || v[3] < 0 || v[3] > 360 || v[4] < 0 || v[4] > 1 || v[5] is < 0 or > 100) return null;
        return new(part[1], part[2], part[3] == "1", part[4] == "1", part[5] == "1", part[6] == "1", part[7], part[8], v[0], v[1], v[2], v[3], v[4], v[5], part.Length == 16 && part[15] == "1");
    }
    internal static bool TryParseNumber(string s, out double n) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && double.IsFinite(n);
    // A frequency is either empty or a number from 1 to 1000 written in at most 12 characters; a
    // missing one, as a server roster may send, is neither.
    internal static bool IsFrequency(string? s) => s == "" || s is { Length: <= 12 } && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && n >= 1 && n <= 1000;
}

public interface IGameVoiceBridge: IDisposable {
    int GameProcessId { get; }
    GameVoiceFrame? Poll(bool voiceReady = true);
    string State { get; }
}

public sealed class GameBridge: IGameVoiceBridge {
    /// <summary>
    /// Block layout used by this class: offset 0 Magic, 4 the value 1, 8 this process id, 12 ready
    /// flag, 16 heartbeat tick, 24 writer pid, 32 generation, 40 payload length, 48 frame tick,
    /// payload from 64.
    /// </summary>
    internal const int Size = 4096, Magic = 0x4E33_564C;
    private readonly System.IO.MemoryMappedFiles.MemoryMappedFile mapping;
    private readonly System.IO.MemoryMappedFiles.MemoryMappedViewAccessor view;
    private readonly bool verification;
    /// <summary>
    /// Cache of the last writer pid and whether it passed IsArma, so the process lookup runs only
    /// when the pid changes.
    /// </summary>
    private int checkedPid;
    private bool validPid;
    private bool disposed;
    /// <summary>
    /// Starts true, so even the first good frame is withheld until all voice keys are seen
    /// released.
    /// </summary>
    private bool needsRelease = true;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    public int GameProcessId { get; private set; }
    public string State { get; private set; } = "En attente d’Arma et du module radio ZENTAREX.";
    public GameBridge() : this(false) { }
    internal GameBridge(bool verification) {
        this.verification = verification;
        // CreateNew throws if a mapping with this name already exists; the session id in the name
        // gives one block per logon session.
        mapping = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew($"Local\\ZENTAREXVoice-v1-{System.Diagnostics.Process.GetCurrentProcess().SessionId}", Size, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);
        try {
            view = mapping.CreateViewAccessor(0, Size, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);
            view.Write(0, Magic); view.Write(4, 1); view.Write(8, Environment.ProcessId); view.Write(16, Environment.TickCount64);
        }
        catch { mapping.Dispose(); throw; }
    }
    public GameVoiceFrame? Poll(bool voiceReady = true) {
        ObjectDisposedException.ThrowIf(disposed, this);
        long now = Environment.TickCount64;
        // Heartbeat and ready flag are written before any check, so the writer sees them even when
        // this poll returns null.
        view.Write(16, now);
        view.Write(12, voiceReady ? 1 : 0);
        // Cleared up front so every failed poll reports no game process.
        GameProcessId = 0;
        if (!voiceReady) { needsRelease = true; return Missing("En attente de l’appel Discord : micro coupé."); }
        long generation = view.ReadInt64(32);
        // An odd generation means the writer is mid-update; returning here does not set
        // needsRelease.
        if ((generation & 1) != 0)
            return Missing("Arma transmet ses informations…");
        int process = view.ReadInt32(24), length = view.ReadInt32(40);
        long frameTime = view.ReadInt64(48);
        // Frame tick is compared with this process's TickCount64; a frame from the future or older
        // than 500 ms counts as stale.
        if (length < 1 || length > Size - 64 || frameTime > now || now - frameTime > 500) { needsRelease = true; return Missing("Données du jeu absentes ou périmées : micro coupé."); }
        byte[] bytes = new byte[length];
        view.ReadArray(64, bytes, 0, length);
        Thread.MemoryBarrier();
        // A generation that differs after the copy means the payload may be torn, so it is
        // dropped.
        if (view.ReadInt64(32) != generation) return Missing("Nouvelle trame en cours : micro coupé.");
        if (process != checkedPid) { checkedPid = process; validPid = verification || IsArma(process); }
        // In verification mode any pid passes and the foreground and exit checks are skipped.
        if (!validPid || !verification && !IsForeground(process)) { needsRelease = true; return Missing("Passez sur Arma pour utiliser l’émission radio."); }
        if (!verification) {
            try { using System.Diagnostics.Process current = System.Diagnostics.Process.GetProcessById(process); if (current.HasExited) return Missing("Arma est fermé : micro coupé."); }
            catch { return Missing("Arma est fermé : micro coupé."); }
        }
        GameVoiceFrame? frame = GameVoiceFrame.Parse(System.Text.Encoding.UTF8.GetString(bytes));
        if (frame is null) { needsRelease = true; return Missing("Trame radio invalide : micro coupé."); }
        // After any interruption that set needsRelease, frames are held back while a voice key is
        // down, so a key held across an outage does not start transmitting.
        if (needsRelease) {
            if (frame.SwPressed || frame.LrPressed || frame.DirectPressed) return Missing("Relâchez les touches vocales, puis appuyez à nouveau pour transmettre.");
            needsRelease = false;
        }
        GameProcessId = process;
        State = $"Arma connecté · {frame.World} · radio courte {frame.SwFrequency} · longue {frame.LrFrequency}";
        return frame;
    }
    private GameVoiceFrame? Missing(string state) { State = state; return null; }
    private static bool IsArma(int pid) {
        try { using System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(pid); return p.SessionId == System.Diagnostics.Process.GetCurrentProcess().SessionId && p.ProcessName.Equals("arma3_x64", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    /// <summary>
    /// Compares the owner process of the current foreground window with the writer pid.
    /// </summary>
    private static bool IsForeground(int pid) { _ = GetWindowThreadProcessId(GetForegroundWindow(), out uint process); return (int) process == pid; }
    /// <summary>
    /// Clearing the ready flag and heartbeat before unmapping tells the writer this side has
    /// stopped.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        view.Write(12, 0);
        view.Write(16, 0L);
        view.Dispose();
        mapping.Dispose();
    }
}

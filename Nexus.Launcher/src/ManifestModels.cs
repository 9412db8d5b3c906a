/*
 * Immutable records carry a mod manifest and a transfer progress snapshot, while LauncherSettings
 * holds mutable user options whose strings default to empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Nexus.Launcher;

public sealed record ModManifest(string Version,string Generated,string[] Mods,long TotalBytes,List<ModFile> Files,ServerConnection Connection,LauncherUser User);
/// <summary>
/// Percent is 0 when Total is 0 or less and is clamped to 0–100, so 50 of 200 gives 25 and 300 of
/// 200 gives 100.
/// </summary>
public sealed record TransferProgress(string Phase,string File,long Complete,long Total,int FilesComplete,int FilesTotal,double BytesPerSecond=0){public double Percent=>Total>0?Math.Clamp(100.0*Complete/Total,0,100):0;}
public sealed class LauncherSettings
{
    public string Username{get;set;}="";
    public string ProtectedToken{get;set;}="";
    public long TokenExpires{get;set;}
    public string GameExecutable{get;set;}="";
    /// <summary>
    /// Defaults to NEXUS\ArmaMods under the local application data folder.
    /// </summary>
    public string ModsDirectory{get;set;}=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NEXUS","ArmaMods");
    public bool DisableGameRadio{get;set;}
}

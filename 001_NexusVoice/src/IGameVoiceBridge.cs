namespace Nexus.Voice;
using System;
/// <summary>
/// Bridges are IDisposable, so every bridge a caller creates must be disposed.
/// </summary>
public interface IGameVoiceBridge : IDisposable{string State{get;} GameVoiceFrame Poll(bool voiceReady=true);}

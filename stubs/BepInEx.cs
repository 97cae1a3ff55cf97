// Stand-in for BepInEx and BepInEx.Logging: only the members the mod calls. It exists only so the mod runs off the game.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Prints to the console, whereas BepInEx passes each entry to its registered log
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

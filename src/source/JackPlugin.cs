/*
 * Awake keeps the logger, loads skins and audio from the assembly's folder, then applies all its
 * Harmony patches. Update ticks JackDirector every frame, and OnDestroy ends the visit before
 * disposing skins and audio.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace JackSkellington;

[BepInPlugin("SylaRa.JackSkellington", "Jack Skellington", "1.0.0")]
public sealed class JackPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    void Awake()
    {
        Log = Logger;
        var directory = Path.GetDirectoryName(typeof(JackPlugin).Assembly.Location);
        JackSkins.Initialize(directory);
        JackAudio.Initialize(this, directory);
        new Harmony("SylaRa.JackSkellington").PatchAll(typeof(JackPlugin).Assembly);
    }
    void Update() => JackDirector.Tick();
    void OnDestroy() { JackDirector.EndVisit(); JackSkins.Dispose(); JackAudio.Dispose(); }
}

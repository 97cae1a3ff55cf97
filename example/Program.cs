// Starts the mod on the stand-in game: a host round, the local player walking to Jack, one scan and one hit.
using System;
using System.Linq;
using JackSkellington;
using UnityEngine;

var level = Level.Build(20261210);
new GameObject("BepInEx").AddComponent<JackPlugin>();
// BeginGeneric returns early until this is set; once it is, the generic world begins on the first
// frame of Run.
level.Manager.dungeonFinishedGeneratingForAllPlayers = true;
// Each flag lets its action happen once: the scan after 3 s, and the hit after 20 s within 5
// units.
bool scanned = false, hit = false;
var next = 0f;
Level.Run(40, () =>
{
    // next starts at 0 and grows by 5, so a status line prints about every 5 s from the first
    // frame.
    if (Time.time >= next) { next += 5; Console.WriteLine($"STATUS t={Time.time:F1} {WorldBridge.Status} fear={level.Round.fearLevel:F2}"); }
    var jack = UnityEngine.Object.FindObjectsOfType<JackHitbox>().OrderBy(j => Vector3.Distance(j.transform.position, level.Local.transform.position)).FirstOrDefault();
    if (jack == null) return;
    level.Walk(jack.transform.position, 2.5f);
    if (!scanned && Time.time > 3)
    {
        scanned = true;
        level.Hud.PingScan(level.Local);
        Console.WriteLine("SCAN " + string.Join(", ", level.Hud.nodesOnScreen.Select(n => n.headerText)));
    }
    if (!hit && Time.time > 20 && Vector3.Distance(jack.transform.position, level.Local.transform.position) < 5)
    {
        hit = true;
        Console.WriteLine("HIT " + ((IHittable)jack).Hit(1, Vector3.forward, level.Local));
    }
});

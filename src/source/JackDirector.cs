/*
 * Runs the Jacks of one visit from Tick, which is called every frame. Tick ends a visit whose root
 * is gone, or a generic one once the ship phase starts. When no world is active it begins a
 * generic one from the game's interior. It then ticks every actor and calls MoveHeld on each with
 * the local player. JackBehaviour is one Jack's roam, chase, grab and retreat machine on a seconds
 * clock. CanHold refuses a player that another actor holds or reports through TargetsGrab, and
 * also one released under 5 s ago.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace JackSkellington;

enum JackState { Roam, Chase, Grab, Retreat }

sealed class JackBehaviour
{
    const double LostSight = 3, ChaseLimit = 20, GrabTime = 3, RetreatTime = 6;
    double contact;
    internal JackState State { get; private set; } = JackState.Roam;
    internal int Target { get; private set; } = -1;
    internal double Since { get; private set; }
    internal uint Sequence { get; private set; }

    void Change(JackState state, int target, double clock) { State = state; Target = target; Since = contact = clock; Sequence++; }
    /// <summary>
    /// contact updates before the switch, so a sighting this step counts, and Roam needs seen, not
    /// just near. In Chase, grab comes first and takes candidate, which may differ from Target.
    /// With contact last at 14, clock 17.5 is 3.5 past it, over 3, so Jack goes back to Roam.
    /// Otherwise a chase older than 20 s turns to Retreat.
    /// </summary>
    internal void Step(double clock, int candidate, bool seen, bool near, bool grab)
    {
        if (seen || near) contact = clock;
        switch (State)
        {
            case JackState.Roam: if (candidate >= 0 && seen) Change(JackState.Chase, candidate, clock); break;
            case JackState.Chase:
                if (grab) Change(JackState.Grab, candidate, clock);
                else if (candidate < 0 || clock - contact > LostSight) Change(JackState.Roam, -1, clock);
                else if (clock - Since > ChaseLimit) Change(JackState.Retreat, Target, clock);
                break;
            // Grab lasts 3 s and Retreat 6 s, both counted from Since.
            case JackState.Grab: if (clock - Since >= GrabTime) Change(JackState.Retreat, Target, clock); break;
            case JackState.Retreat: if (clock - Since >= RetreatTime) Change(JackState.Roam, -1, clock); break;
        }
    }
    internal void Release(double clock) { if (State == JackState.Grab) Change(JackState.Retreat, Target, clock); }
    /// <summary>
    /// Refused while grabbing or while already chasing this index. From any other state it starts a
    /// fresh chase, which restarts the 20 s limit, and returns true.
    /// </summary>
    internal bool Provoke(double clock, int index)
    {
        if (State == JackState.Grab || State == JackState.Chase && Target == index) return false;
        Change(JackState.Chase, index, clock);
        return true;
    }
}

static class JackDirector
{
    const double Regrab = 5;
    internal static JackWorld World;
    internal static JackActor[] Actors = Array.Empty<JackActor>();
    static readonly Dictionary<PlayerControllerB, double> released = new();
    static int? genericSeed;

    /// <summary>
    /// Server time while networking listens, else Time.time; CanHold measures release ages on this
    /// clock.
    /// </summary>
    static double Clock => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening ? NetworkManager.Singleton.ServerTime.Time : Time.time;

    /// <summary>
    /// EndVisit runs first, so earlier actors and scan nodes end before the two new actors begin.
    /// </summary>
    internal static void Begin(JackWorld world)
    {
        EndVisit();
        World = world;
        Actors = new[] { new JackActor(0, world, 1), new JackActor(1, world, 1) };
        foreach (var actor in Actors) actor.BeginVisit(true);
    }

    internal static void EndVisit()
    {
        foreach (var actor in Actors) actor.EndVisit();
        Actors = Array.Empty<JackActor>();
        World = null;
        JackScanNodes.EndVisit();
        released.Clear();
    }

    internal static void Tick()
    {
        var round = StartOfRound.Instance;
        // A destroyed root compares equal to null. After an end, the same frame can begin a
        // generic world, but genericSeed limits that to once per seed.
        if (World != null && (World.Root == null || World.Generic && round != null && round.inShipPhase)) EndVisit();
        if (World == null) BeginGeneric();
        foreach (var actor in Actors) actor.Tick();
        var local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (local != null) foreach (var actor in Actors) actor.MoveHeld(local);
    }

    // The game's own interiors: the level hands over its AI nodes, entrances and doors.
    static void BeginGeneric()
    {
        var round = RoundManager.Instance;
        var start = StartOfRound.Instance;
        if (round == null || start == null || !round.dungeonFinishedGeneratingForAllPlayers || round.insideAINodes == null || round.insideAINodes.Length == 0
            || round.dungeonGenerator == null || round.dungeonGenerator.Root == null || genericSeed == start.randomMapSeed) return;
        // Once per seed, so that an interior mod's world that ends is not followed by a generic one.
        genericSeed = start.randomMapSeed;
        // Entrances with isEntranceToBuilding false and a point give the arrivals. The one with
        // entranceId 0 gives PreferredSpawn, and Vector3.zero is used when there is none.
        var entrances = Object.FindObjectsOfType<EntranceTeleport>().Where(e => !e.isEntranceToBuilding && e.entrancePoint != null).ToArray();
        var main = entrances.FirstOrDefault(e => e.entranceId == 0);
        Begin(new JackWorld
        {
            Key = start.currentLevel.PlanetName,
            Seed = start.randomMapSeed,
            Root = round.dungeonGenerator.Root.transform,
            Waypoints = round.insideAINodes.Where(n => n != null).Select(n => n.transform.position).ToArray(),
            PreferredSpawn = main != null ? main.entrancePoint.position : Vector3.zero,
            Arrivals = entrances.Select(e => e.entrancePoint.position).ToArray(),
            Flat = p => Ground(p, .3f),
            Route = p => Ground(p, 1f),
            Generic = true,
            Doors = Object.FindObjectsOfType<DoorLock>()
        });
    }

    /// <summary>
    /// True when the NavMesh holds a point within range of p that is also less than range above or
    /// below it; Flat uses 0.3 and Route uses 1.
    /// </summary>
    static bool Ground(Vector3 p, float range) => NavMesh.SamplePosition(p, out var hit, range, -1) && Mathf.Abs(hit.position.y - p.y) < range;

    internal static void Released(PlayerControllerB player, double clock) { if (player != null) released[player] = clock; }
    internal static bool CanHold(PlayerControllerB player, JackActor actor) =>
        !Actors.Any(a => a != actor && (a.IsHolding(player) || a.TargetsGrab(player))) && !(released.TryGetValue(player, out var at) && Clock - at < Regrab);
    internal static bool IsHolding(PlayerControllerB player) => Actors.Any(a => a.IsHolding(player));
}

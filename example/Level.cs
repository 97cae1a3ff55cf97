// The game's part on the stand-in host: a host round in a generated level of box floors and a wall.
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Keeps the objects Build creates so the example can drive them; Local is the local player and
/// starts inside the factory, while Other starts outside.
/// </summary>
public sealed class Level
{
    public NetworkManager Network;
    public StartOfRound Round;
    public RoundManager Manager;
    public HUDManager Hud;
    public PlayerControllerB Local, Other;
    public GameObject Dungeon;
    public AnimatedObjectTrigger Door;

    /// <summary>
    /// Clears the scene and clock first, so each Build starts empty; each AddComponent runs Awake
    /// at once, which sets the game types' Instance. dungeonFinishedGeneratingForAllPlayers stays
    /// false, so BeginGeneric waits until the caller sets it.
    /// </summary>
    public static Level Build(int seed)
    {
        GameObject.UnloadScene();
        var level = new Level { Dungeon = new GameObject("DungeonRoot") };
        level.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        level.Network.StartHost();
        level.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        level.Round.currentLevel = new SelectableLevel { PlanetName = "41 Experimentation" };
        level.Round.randomMapSeed = seed;
        level.Local = level.Player(0, new Vector3(-25, 0, 25), true);
        level.Other = level.Player(1, new Vector3(30, 0, -30), false);
        level.Round.allPlayerScripts = new[] { level.Local, level.Other };
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = level.Local;
        level.Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        // The floor is 80 by 80 with its top at y 0; the wall is 1 wide and 3 high and spans z 2
        // to 18 at x 10.
        level.Box(new Vector3(0, -.5f, 0), new Vector3(80, 1, 80));
        level.Box(new Vector3(10, 1.5f, 10), new Vector3(1, 3, 16));
        var nodes = new GameObject[25];
        // A 5 by 5 grid 15 apart: i 7 gives x 2 * 15 - 30 = 0 and z 1 * 15 - 30 = -15.
        for (var i = 0; i < nodes.Length; i++) level.At(nodes[i] = new GameObject("AINode"), new Vector3(i % 5 * 15 - 30, 0, i / 5 * 15 - 30));
        // With isEntranceToBuilding false and entranceId 0, BeginGeneric takes this as the main
        // entrance and (0, 0, -37) as the preferred spawn.
        var entrance = level.At(new GameObject("EntranceTeleport"), new Vector3(0, 0, -38)).AddComponent<EntranceTeleport>();
        entrance.entrancePoint = level.At(new GameObject("EntrancePoint"), new Vector3(0, 0, -37)).transform;
        var door = level.At(new GameObject("Door"), new Vector3(0, 0, -15));
        door.AddComponent<DoorLock>();
        level.Door = door.AddComponent<AnimatedObjectTrigger>();
        level.Manager = new GameObject("RoundManager").AddComponent<RoundManager>();
        level.Manager.insideAINodes = nodes;
        level.Manager.dungeonGenerator = new GameObject("Dungeon").AddComponent<RuntimeDungeon>();
        level.Manager.dungeonGenerator.Root = level.Dungeon;
        return level;
    }

    /// <summary>
    /// The root sits unrotated at the origin, so the world position set after parenting equals the
    /// local one.
    /// </summary>
    GameObject At(GameObject g, Vector3 position) { g.transform.SetParent(Dungeon.transform, false); g.transform.position = position; return g; }
    public void Box(Vector3 center, Vector3 size) { var g = At(new GameObject("Box"), center); g.layer = 8; g.AddComponent<BoxCollider>().size = size; }
    PlayerControllerB Player(ulong id, Vector3 position, bool inside)
    {
        var g = new GameObject("Player" + id);
        g.transform.position = position;
        var player = g.AddComponent<PlayerControllerB>();
        player.actualClientId = id; player.isPlayerControlled = true; player.isInsideFactory = inside;
        player.thisController = g.AddComponent<CharacterController>();
        player.thisController.radius = .4f; player.thisController.center = Vector3.up;
        var camera = new GameObject("Camera");
        camera.transform.SetParent(g.transform, false); camera.transform.localPosition = Vector3.up * 1.6f;
        player.gameplayCamera = camera.AddComponent<Camera>();
        return player;
    }

    // The local player's walk: towards a point, facing it, while his controls are his.
    public void Walk(Vector3 goal, float speed)
    {
        // Height is dropped so that the walk and the facing stay level.
        var to = goal - Local.transform.position; to.y = 0;
        if (Local.disableMoveInput || to.magnitude < 1.2f) return;
        Local.transform.rotation = Quaternion.LookRotation(to);
        // The step stops 1.2 short of the goal: at speed 2.5 and 1/30 s it is about 0.083, but at
        // 1.25 away it is only 0.05.
        Local.thisController.Move(to.normalized * Mathf.Min(speed * Time.deltaTime, to.magnitude - 1.2f));
    }

    /// <summary>
    /// Steps a fixed 1/30 s frame and calls frame after each one, so 40 seconds is about 1200
    /// frames.
    /// </summary>
    public static void Run(float seconds, System.Action frame = null) { for (var t = 0f; t < seconds; t += 1 / 30f) { Time.Step(1 / 30f); frame?.Invoke(); } }
}

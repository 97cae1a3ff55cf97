// Stand-in for Lethal Company's own types (global namespace, GameNetcodeStuff, DunGen): only the members the mod
// calls, plus a scan ping for the game's part. It exists only so the mod runs off the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public interface IHittable { bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1); }
public enum ScreenShakeType { Small, Big, Long, VeryStrong }
public class EnemyAI : NetworkBehaviour { }
public class SelectableLevel { public string PlanetName; }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, creatureScanID, scrapValue, minRange, maxRange;
    public bool requiresLineOfSight;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public readonly List<ScanNodeProperties> nodesOnScreen = new();
    public ScreenShakeType? shake;
    void Awake() => Instance = this;
    public void ShakeCamera(ScreenShakeType type) => shake = type;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AssignNewNodes(PlayerControllerB playerScript) => nodesOnScreen.Clear();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AttemptScanNode(ScanNodeProperties node, int i, PlayerControllerB playerScript) { if (!nodesOnScreen.Contains(node)) nodesOnScreen.Add(node); }
    // Stand-in only: the scan button.
    public void PingScan(PlayerControllerB player) => AssignNewNodes(player);
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public float fearLevel;
    public bool inShipPhase;
    public SelectableLevel currentLevel;
    public int randomMapSeed;
    void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public GameObject[] insideAINodes;
    public DunGen.RuntimeDungeon dungeonGenerator;
    void Awake() => Instance = this;
}

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) => boolValue = overrideBool ? !setBoolFalse : !boolValue;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked, isDoorOpened;
    /// <summary>
    /// Only sets the flag, whereas in the game this is a Netcode server RPC that opens the door for
    /// every client.
    /// </summary>
    public void OpenDoorAsEnemyServerRpc() => isDoorOpened = true;
}

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour { public GameObject Root; }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isClimbingLadder, inSpecialInteractAnimation, inTerminalMenu, disableMoveInput, disableLookInput;
        public EnemyAI inAnimationWithEnemy;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public ulong actualClientId;
        public float fallValue;
        public void IncreaseFearLevelOverTime(float amountMultiplier = 1, float cap = 1)
        {
            var round = StartOfRound.Instance;
            if (round.fearLevel < cap) round.fearLevel = Mathf.Min(cap, round.fearLevel + Time.deltaTime * amountMultiplier);
        }
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true) { if (!onlyGoUp || targetFearLevel > StartOfRound.Instance.fearLevel) StartOfRound.Instance.fearLevel = targetFearLevel; }
        public void ResetFallGravity() => fallValue = 0;
    }
}

/*
 * Runs one roaming enemy for a visit. The host builds its body, navigation agent and audio, steps
 * a JackBehaviour state machine at most every 0.16 s while enabled, and broadcasts snapshots.
 * Clients ask for a snapshot, then validate and smooth the pose and state they receive. BeginVisit
 * must run first to build the object, Tick is the per-frame entry point, and EndVisit tears
 * everything down and resets the timers and sequence fields. The host decides a grab, but the
 * grabbed player's own machine carries it out: Presentation takes control once per grab sequence,
 * MoveHeld pulls and lifts the player, and ReleaseLocal restores their saved input and camera.
 * Clients report hits and cancelled grabs to the host through a request message tagged with the
 * world seed and key hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace JackSkellington
{
    internal sealed class JackActor
    {
        /// <summary>
        /// Layer mask used by every line, ray and capsule cast below, so walls and floors block
        /// sight, grabs and held movement.
        /// </summary>
        private const int Walls = 134217985;
        /// <summary>
        /// Both message names end in the actor id, so two actors in the same session register
        /// separate handlers and never read each other's packets.
        /// </summary>
        private readonly string StateMessage;
        private readonly string RequestMessage;
        private readonly int id;
        private readonly JackWorld world;
        private readonly List<Vector3> waypoints = new List<Vector3>();
        private readonly NavMeshPath path = new NavMeshPath();
        private GameObject root;
        private NavMeshAgent agent;
        private CapsuleCollider body;
        private AudioSource voice;
        private AudioSource scare;
        private AudioSource steps;
        private NetworkManager registered;
        private JackBehaviour mind;
        private Random random;
        private float scale;
        private bool enabled;
        private JackSkinView view;
        private double nextDoor;
        private ScanNodeProperties scan;
        private int syncAttempts;
        private JackState state;
        /// <summary>
        /// Index into StartOfRound's player array; -1 means no target, and Player(-1) returns null.
        /// </summary>
        private int target = -1;
        private uint sequence;
        /// <summary>
        /// Sentinel so the first CancelGrab for any real sequence number goes through; after that,
        /// repeat cancels for the same sequence are ignored.
        /// </summary>
        private uint cancelledSequence = uint.MaxValue;
        private double since;
        private double clock;
        /// <summary>
        /// Starts below any valid server time, so the first snapshot passes the strictly increasing
        /// packet-time check in Receive.
        /// </summary>
        private double lastPacket = -1;
        private double nextSend;
        private double nextThink;
        private double nextPath;
        private double nextSync;
        private Vector3 receivedPosition;
        private Vector3 lastPosition;
        private Vector3 lastSeenPosition;
        private Quaternion receivedRotation;
        private bool hasSnapshot;
        private PlayerControllerB held;
        private bool oldMove;
        private bool oldLook;
        private bool oldSpecial;
        private float grabDeadline;
        private float grabY;
        private float lastHitRequest;
        private Vector3 lastHeldPosition;
        private Quaternion oldCamera;
        private double nextStep;
        /// <summary>
        /// heldSequence ties a local hold to one grab episode. presentedSequence makes the scare
        /// and the grab attempt run once per episode. MaxValue means none.
        /// </summary>
        private uint heldSequence = uint.MaxValue;
        private uint presentedSequence = uint.MaxValue;
        /// <summary>
        /// Both sizes grow with scale; at scale 1, Height is 2.8 and GrabDistance is 1.45, which
        /// equals the agent's stopping distance at that scale.
        /// </summary>
        private float Height { get { return 2.8f * scale; } }
        private float GrabDistance { get { return 0.65f + 0.8f * scale; } }

        internal bool IsHolding(PlayerControllerB player) { return held != null && held == player; }

        /// <summary>
        /// Diagnostic one-line summary. It reports "not spawned" until BeginVisit has created the
        /// root object.
        /// </summary>
        internal string Status
        {
            get
            {
                if (root == null) return "not spawned";
                return "variant=" + id + " enabled=" + enabled + " state=" + state + " target=" + target + " sequence=" + sequence + " authority=" + (Host ? "host" : "client") + " nav=" + (agent != null && agent.isOnNavMesh);
            }
        }

        /// <summary>
        /// Counts as host when there is no NetworkManager or it is not listening, so an offline
        /// session runs the full host logic locally.
        /// </summary>
        private bool Host { get { return NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening || NetworkManager.Singleton.IsServer; } }
        private PlayerControllerB Local { get { return GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController; } }

        /// <summary>
        /// Bounds-checked lookup; an out-of-range index, including -1, or a missing StartOfRound
        /// gives null instead of throwing.
        /// </summary>
        private PlayerControllerB Player(int index)
        {
            var players = StartOfRound.Instance == null ? null : StartOfRound.Instance.allPlayerScripts;
            return players != null && index >= 0 && index < players.Length ? players[index] : null;
        }

        /// <summary>
        /// A player counts only while controlled, alive and inside the factory; targeting,
        /// grabbing, visibility and requests all go through this check.
        /// </summary>
        private bool Valid(PlayerControllerB p) { return p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory; }

        internal JackActor(int id, JackWorld world, float scale)
        {
            this.id = id;
            this.world = world;
            this.scale = scale;
            StateMessage = "SylaRa.JackSkellington.State." + id;
            RequestMessage = "SylaRa.JackSkellington.Request." + id;
        }

        internal bool TargetsGrab(PlayerControllerB p) { return state == JackState.Grab && Player(target) == p; }
        internal void BeginVisit(bool spawn)
        {
            // Only the host can make the actor active. Clients start disabled until a snapshot
            // with the active flag arrives.
            enabled = Host && spawn;
            // The seed mixes the world seed with the id, so the fallback start pick and later
            // random waypoint picks differ between the two variants.
            random = new Random(world.Seed ^ 109758739 ^ id * 1777);
            foreach (var p in world.Waypoints)
            {
                NavMeshHit hit;
                // Keeps a waypoint only if the navmesh lies within 1 m and differs from it by less
                // than 0.6 m in height, so points on other floors are dropped.
                if (NavMesh.SamplePosition(p, out hit, 1f, world.AreaMask) && Mathf.Abs(hit.position.y - p.y) < 0.6f) waypoints.Add(hit.position);
            }
            if (waypoints.Count == 0)
            {
                JackPlugin.Log.LogWarning("JACK_NO_NAVIGATION " + id);
                return;
            }
            // Prefers waypoints more than 18 m (variant 0) or 32 m (others) from the preferred
            // spawn, nearest first. Variant 1 takes index 3 of that list, clamped to its last
            // entry; if none qualify, it takes a random waypoint.
            var farther = waypoints.Where(p => Vector3.Distance(p, world.PreferredSpawn) > (id == 0 ? 18 : 32))
                .OrderBy(p => Vector3.Distance(p, world.PreferredSpawn)).ToArray();
            var start = farther.Length == 0 ? waypoints[random.Next(waypoints.Count)] : farther[Math.Min(id * 3, farther.Length - 1)];
            root = new GameObject(id == 0 ? "JackSkellington" : "PumpkinKing");
            root.transform.SetParent(world.Root, true);
            root.transform.position = start;
            root.layer = 19;
            root.tag = "Enemy";
            view = JackSkins.Create(root.transform, id, scale);
            // If no skin can be created, the object is destroyed and the visit ends here; root
            // stays null, so Tick and Status treat the actor as not spawned.
            if (view == null) { Object.Destroy(root); root = null; return; }
            root.AddComponent<JackHitbox>().Actor = this;
            body = root.AddComponent<CapsuleCollider>();
            body.radius = 0.32f * scale;
            body.height = Height;
            body.center = Vector3.up * (Height * 0.5f);
            // A kinematic rigidbody without gravity lets the collider take part in hits and
            // triggers without physics moving the body.
            var rigidbody = root.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
            scan = JackScanNodes.Configure(root.transform, "JackScanNode", Vector3.up * (2.25f * scale),
                id == 0 ? "Jack Skellington" : "Pumpkin King", 1, true, JackScanNodes.MobRange);
            voice = Source("ChaseVoice", .47f, 3, 24);
            voice.loop = true;
            scare = Source("Scare", .6f, 2, 18);
            steps = Source("Footsteps", .24f, 2, 14);
            // Only the host owns the behaviour state machine and counts as having a snapshot. Only
            // an enabled host gets a NavMeshAgent, so a disabled host never navigates.
            if (Host)
            {
                mind = new JackBehaviour();
                hasSnapshot = true;
                if (enabled)
                {
                    agent = root.AddComponent<NavMeshAgent>();
                    agent.radius = .35f * scale;
                    agent.height = Height;
                    agent.speed = 1.65f;
                    agent.areaMask = world.AreaMask;
                    agent.acceleration = 12;
                    agent.angularSpeed = 240;
                    agent.stoppingDistance = 1.45f * scale;
                    // Off-mesh links are not traversed automatically, and Warp places the agent
                    // exactly on the chosen start point.
                    agent.autoTraverseOffMeshLink = false;
                    agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
                    agent.Warp(start);
                }
            }
            // Both the smoothing target and the last-frame position start at the spawn point, so
            // the first frame neither lerps from the origin nor counts as moving.
            receivedPosition = lastPosition = start;
            receivedRotation = root.transform.rotation;
            root.SetActive(enabled);
            Register();
            JackPlugin.Log.LogInfo("JACK_READY variant=" + id + " enabled=" + enabled + " host=" + Host + " height=" + Height + " world=" + world.Key);
        }

        /// <summary>
        /// Builds a child 3D audio source at 1.9 × scale height with linear falloff between min and
        /// max distance and no Doppler shift, and does not play it yet.
        /// </summary>
        private AudioSource Source(string name, float volume, float min, float max)
        {
            var g = new GameObject(name);
            g.transform.SetParent(root.transform, false);
            g.transform.localPosition = Vector3.up * (1.9f * scale);
            var s = g.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1;
            s.dopplerLevel = 0;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = min;
            s.maxDistance = max;
            s.volume = volume;
            s.priority = 90;
            return s;
        }

        /// <summary>
        /// Registers the two named handlers once per NetworkManager instance. If the singleton
        /// changes, the old handlers are removed first. Tick calls this every frame so it can
        /// recover after a manager appears or is replaced.
        /// </summary>
        private void Register()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null || registered == manager) return;
            Unregister();
            registered = manager;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, Receive);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, Request);
        }

        private void Unregister()
        {
            if (registered != null && registered.CustomMessagingManager != null)
            {
                registered.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);
                registered.CustomMessagingManager.UnregisterNamedMessageHandler(RequestMessage);
            }
            registered = null;
        }

        internal void Tick()
        {
            // Before a successful BeginVisit there is nothing to update. Once the director's
            // current world differs from this one, the actor tears itself down.
            if (root == null) return;
            if (JackDirector.World != world) { EndVisit(); return; }
            Register();
            var manager = NetworkManager.Singleton;
            // Using server time while networked gives host and clients a shared clock for since,
            // packet times and every next* timer; offline it falls back to Time.time.
            clock = manager != null && manager.IsListening ? manager.ServerTime.Time : Time.time;
            if (Host && mind != null)
            {
                // The host thinks about six times a second and copies the machine's state, target,
                // start time and sequence into the fields that Send, Presentation and the view
                // read.
                if (enabled && clock >= nextThink) { nextThink = clock + .16; Think(); state = mind.State; target = mind.Target; since = mind.Since; sequence = mind.Sequence; }
                if (agent != null && agent.isOnNavMesh)
                {
                    // During a grab the agent stops and the body turns toward the target at 240
                    // degrees per second, only in the horizontal plane.
                    agent.isStopped = state == JackState.Grab;
                    if (state == JackState.Grab && Valid(Player(target)))
                    {
                        var direction = Player(target).transform.position - root.transform.position;
                        direction.y = 0;
                        if (direction.sqrMagnitude > .01f) root.transform.rotation = Quaternion.RotateTowards(root.transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 240f);
                    }
                    // Speed per state: 1.65 when roaming, 4.5 when retreating, 4 for the rest.
                    // Paths refresh every 0.55 s in a chase and every 2 s otherwise, and never
                    // during a grab.
                    agent.speed = state == JackState.Roam ? 1.65f : state == JackState.Retreat ? 4.5f : 4f;
                    if (clock >= nextPath && state != JackState.Grab) { nextPath = clock + (state == JackState.Chase ? .55 : 2); Navigate(); }
                }
                // Snapshots go out ten times a second while enabled, and every 5 s while disabled,
                // so clients still learn the actor is inactive.
                if (clock >= nextSend) { nextSend = clock + (enabled ? .1 : 5); Send(); }
            }
            else
            {
                // A client without a snapshot keeps asking the host. The wait grows as 1, 3, 5 …
                // seconds per attempt and is capped at 30 s.
                if (clock >= nextSync && !hasSnapshot) { nextSync = clock + Math.Min(30, 1 + syncAttempts++ * 2); SendRequest(0); }
                if (hasSnapshot)
                {
                    // Exponential smoothing that does not depend on frame rate. At 60 fps the
                    // weight is about 1 − e^−0.3 ≈ 0.26 of the remaining gap per frame.
                    var weight = 1 - Mathf.Exp(-18f * Time.deltaTime);
                    root.transform.position = Vector3.Lerp(root.transform.position, receivedPosition, weight);
                    root.transform.rotation = Quaternion.Slerp(root.transform.rotation, receivedRotation, weight);
                }
            }
            // A disabled actor, or a client whose last packet is over 1.5 s old, drops any local
            // hold and silences the chase voice, and skips animation and presentation.
            if (!enabled) { ReleaseLocal(); voice.Stop(); return; }
            if (!Host && hasSnapshot && clock - lastPacket > 1.5) { ReleaseLocal(); voice.Stop(); return; }
            // Movement is measured from the transform, so it works on the host through the agent
            // and on clients through smoothing.
            var moving = (root.transform.position - lastPosition).sqrMagnitude > .000001f;
            lastPosition = root.transform.position;
            view.Animate(state, clock - since, clock, moving);
            Presentation(moving);
        }

        /// <summary>
        /// True when the player is valid, within range and has a clear line from the actor's eye
        /// height (1.8 × scale, capped at 2.2 m) to the player's camera, or to 1.6 m above their
        /// feet.
        /// </summary>
        private bool Visible(PlayerControllerB p, float range)
        {
            if (!Valid(p) || Vector3.Distance(root.transform.position, p.transform.position) > range) return false;
            var eye = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
            return !Physics.Linecast(root.transform.position + Vector3.up * Mathf.Min(2.2f, 1.8f * scale), eye, Walls, QueryTriggerInteraction.Ignore);
        }

        private void Think()
        {
            var candidate = mind.Target;
            var candidatePlayer = Player(candidate);
            // While roaming it picks the closest visible player within 22 m. Each hit shrinks best
            // to that distance, so later players must be both visible and nearer to replace the
            // candidate.
            if (mind.State == JackState.Roam)
            {
                candidate = -1;
                var best = 22f;
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                    if (Visible(p, best)) { best = Vector3.Distance(root.transform.position, p.transform.position); candidate = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p); }
                candidatePlayer = Player(candidate);
            }
            // In other states the machine's current target is kept, but it falls back to -1 once
            // that player is no longer valid.
            if (!Valid(candidatePlayer)) candidate = -1;
            var seen = Visible(candidatePlayer, 26f);
            if (seen) lastSeenPosition = candidatePlayer.transform.position;
            // near is 2.65 × scale, i.e. 2.65 m at scale 1. A grab is offered only when the player
            // is near and every SafeGrab condition holds.
            var near = Valid(candidatePlayer) && Vector3.Distance(root.transform.position, candidatePlayer.transform.position) < 2.65f * scale;
            var grab = near && SafeGrab(candidatePlayer);
            var before = mind.State;
            var previous = mind.Target;
            mind.Step(clock, candidate, seen, near, grab);
            // When the machine leaves Grab, the director is told the previous target was released,
            // using the target from before the step.
            if (before == JackState.Grab && mind.State != JackState.Grab) JackDirector.Released(Player(previous), clock);
            if (before != mind.State)
            {
                // On any state change the current path is dropped, and the next Tick recomputes a
                // route and sends a snapshot at once.
                if (agent != null && agent.isOnNavMesh) agent.ResetPath();
                nextPath = 0;
                nextSend = 0;
                JackPlugin.Log.LogInfo("CIRCUS_JACK_STATE " + mind.State + " target=" + mind.Target + " sequence=" + mind.Sequence);
            }
        }

        /// <summary>
        /// Flat is used for standing and grab positions. Route is used when checking points along
        /// navigation paths, which may cross connecting pieces.
        /// </summary>
        private bool SafeGround(Vector3 p, bool connectors = false) { return connectors ? world.Route(p) : world.Flat(p); }

        private bool SafeGrab(PlayerControllerB p)
        {
            // A grab is refused if the director reports the player is not available to this actor,
            // the player is busy with a ladder, terminal, animation or another enemy, the world
            // blocks them, the floor heights differ by more than 0.3 m, or either spot is not flat
            // ground.
            if (!Valid(p) || !JackDirector.CanHold(p, this) || p.isClimbingLadder || p.inSpecialInteractAnimation || p.inTerminalMenu || p.inAnimationWithEnemy != null || (world.Blocked != null && world.Blocked(p)) || Mathf.Abs(p.transform.position.y - root.transform.position.y) > .3f || !SafeGround(p.transform.position) || !SafeGround(root.transform.position)) return false;
            // No grab within 5 m of any arrival point in the world.
            foreach (var arrival in world.Arrivals) if (Vector3.Distance(arrival, p.transform.position) < 5) return false;
            // Airborne status can only be read for the local player's controller, so only that
            // player's grab needs them to be on the ground.
            if (p == Local && p.thisController != null && !p.thisController.isGrounded) return false;
            var side = p.transform.position - root.transform.position;
            side.y = 0;
            // The pull path runs from the player to a point GrabDistance in front of the actor
            // along the horizontal line between them.
            return ClearFloorSegment(p.transform.position, root.transform.position + side.normalized * GrabDistance);
        }

        /// <summary>
        /// Checks the segment at 0.6 m height for walls, then samples 7 evenly spaced points (i =
        /// 0…6). Each must be safe ground with a floor hit within 0.35 m above or below it, and no
        /// more than 0.18 m off the height of a.
        /// </summary>
        private bool ClearFloorSegment(Vector3 a, Vector3 b)
        {
            if (Physics.Linecast(a + Vector3.up * .6f, b + Vector3.up * .6f, Walls, QueryTriggerInteraction.Ignore)) return false;
            for (var i = 0; i <= 6; i++)
            {
                var p = Vector3.Lerp(a, b, i / 6f);
                RaycastHit hit;
                if (!SafeGround(p) || !Physics.Raycast(p + Vector3.up * .35f, Vector3.down, out hit, .7f, Walls, QueryTriggerInteraction.Ignore) || Mathf.Abs(hit.point.y - a.y) > .18f) return false;
            }
            return true;
        }

        private bool SetRoute(Vector3 goal)
        {
            NavMeshHit hit;
            // The goal must snap to the navmesh (any area) within 1 m and 0.8 m in height, and the
            // computed path must be complete; partial paths are rejected.
            if (!NavMesh.SamplePosition(goal, out hit, 1, -1) || Mathf.Abs(hit.position.y - goal.y) > .8f || !agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
            var corners = path.corners;
            for (var i = 1; i < corners.Length; i++)
            {
                // Each corner-to-corner leg is sampled about every 0.8 m, ends included. A 4 m leg
                // gives count 5 and tests 6 points; one failing point rejects the whole route.
                var count = Mathf.CeilToInt(Vector3.Distance(corners[i - 1], corners[i]) / .8f);
                for (var j = 0; j <= count; j++) if (!SafeGround(Vector3.Lerp(corners[i - 1], corners[i], j / (float)Math.Max(1, count)), true)) return false;
            }
            return agent.SetPath(path);
        }

        private void Navigate()
        {
            // A chase always heads for the last seen position. If that is unreachable or unsafe,
            // the agent stops instead of wandering.
            if (state == JackState.Chase) { if (!SetRoute(lastSeenPosition)) agent.ResetPath(); return; }
            OpenNearbyDoors();
            // An existing path is kept until less than 2 m of it remains.
            if (agent.hasPath && agent.remainingDistance > 2) return;
            var nearest = StartOfRound.Instance.allPlayerScripts.Where(Valid).OrderBy(p => (p.transform.position - root.transform.position).sqrMagnitude).FirstOrDefault();
            // Up to 18 random waypoints between 12 and 105 m away are tried. A roaming actor uses
            // its first 12 tries only on points within 35 m of the nearest player and then accepts
            // any. A retreating one rejects points within 18 m of that player.
            for (var attempts = 0; attempts < 18; attempts++)
            {
                var p = waypoints[random.Next(waypoints.Count)];
                var distance = Vector3.Distance(root.transform.position, p);
                if (distance < 12 || distance > 105) continue;
                if (nearest != null && state == JackState.Roam && attempts < 12 && Vector3.Distance(p, nearest.transform.position) > 35) continue;
                if (nearest != null && state == JackState.Retreat && Vector3.Distance(p, nearest.transform.position) < 18) continue;
                if (SetRoute(p)) return;
            }
            agent.ResetPath();
        }

        private void OpenNearbyDoors()
        {
            // Runs only in worlds flagged Generic, at most every 0.5 s.
            if (!world.Generic || clock < nextDoor) return;
            nextDoor = clock + .5;
            foreach (var door in world.Doors)
            {
                if (door == null || !door.IsSpawned || door.isLocked || Vector3.Distance(door.transform.position, root.transform.position) > 2.7f) continue;
                var trigger = door.GetComponent<AnimatedObjectTrigger>();
                // Opens only closed doors within 2.7 m. It plays the trigger animation locally and
                // asks the server to open the door as an enemy.
                if (trigger != null && !trigger.boolValue) { trigger.TriggerAnimationNonPlayer(false, true, false); door.OpenDoorAsEnemyServerRpc(); }
            }
        }

        private void Presentation(bool moving)
        {
            var local = Local;
            var valid = Valid(local);
            var age = clock - since;
            // The chase voice loops only while the local player is valid and the actor is chasing;
            // otherwise it is stopped.
            if (voice.clip != JackAudio.Chase) voice.clip = JackAudio.Chase;
            if (valid && state == JackState.Chase && voice.clip != null) { if (!voice.isPlaying) voice.Play(); }
            else if (voice.isPlaying) voice.Stop();
            if (valid && moving && state != JackState.Grab && clock >= nextStep)
            {
                // Footstep interval is 0.62 s while roaming and 0.34 s in faster states; no steps
                // play during a grab or while standing still.
                nextStep = clock + (state == JackState.Roam ? .62 : .34);
                if (JackAudio.Step != null) steps.PlayOneShot(JackAudio.Step);
            }
            // Fear rises only for the chased local player, and only while they are visible within
            // 16 m.
            if (valid && state == JackState.Chase && Player(target) == local && Visible(local, 16)) local.IncreaseFearLevelOverTime(.45f, 0.85f);
            // Runs once per grab sequence on every machine. All play the scare sound, but only the
            // targeted local player tries to take control.
            if (state == JackState.Grab && sequence != presentedSequence)
            {
                presentedSequence = sequence;
                if (valid && JackAudio.Scare != null) scare.PlayOneShot(JackAudio.Scare);
                // Control is taken only within the 2.8 s grab window and when SafeGrab also passes
                // locally. Otherwise the local player cancels, and a client sends that to the
                // host.
                if (valid && Player(target) == local && age < 2.8 && SafeGrab(local))
                {
                    held = local;
                    heldSequence = sequence;
                    // The input flags, grab height and camera rotation are saved here so
                    // ReleaseLocal can restore them. The hold also ends 3.2 s of unscaled time
                    // later at the latest.
                    oldMove = local.disableMoveInput;
                    oldLook = local.disableLookInput;
                    oldSpecial = local.inSpecialInteractAnimation;
                    grabY = local.transform.position.y;
                    lastHeldPosition = local.transform.position;
                    grabDeadline = Time.unscaledTime + 3.2f;
                    oldCamera = local.gameplayCamera != null ? local.gameplayCamera.transform.localRotation : Quaternion.identity;
                    local.disableMoveInput = true;
                    local.disableLookInput = true;
                    local.inSpecialInteractAnimation = true;
                    local.JumpToFearLevel(1f, true);
                    if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                }
                else if (valid && Player(target) == local) CancelGrab();
            }
            // The hold ends when the state leaves Grab, a new sequence starts, the target changes,
            // the player becomes invalid, the deadline passes or the 2.8 s window ends.
            if (held != null && (state != JackState.Grab || sequence != heldSequence || Player(target) != held || !Valid(held) || Time.unscaledTime > grabDeadline || age >= 2.8)) ReleaseLocal();
        }

        /// <summary>
        /// Pulls the held local player toward the front of the actor and lifts them so their camera
        /// nears the skin's face, then lowers them again near the end of the grab.
        /// </summary>
        internal void MoveHeld(PlayerControllerB p)
        {
            if (!IsHolding(p)) return;
            // Any sign the hold can't go on cancels it: a world change, an ended grab, a disabled
            // controller, a jump of more than 1 m since the last frame, or the world blocking the
            // player.
            if (root == null || JackDirector.World != world || !Valid(p) || state != JackState.Grab || Time.unscaledTime > grabDeadline || p.thisController == null || !p.thisController.enabled || (p.transform.position - lastHeldPosition).sqrMagnitude > 1f || (world.Blocked != null && world.Blocked(p))) { CancelGrab(); return; }
            var side = p.transform.position - root.transform.position;
            side.y = 0;
            var lift = view.FacePosition;
            // The horizontal goal is GrabDistance from the actor along the current side, or the
            // player's own distance if closer, so they are never pushed outward. The pull speed is
            // 1.7 m/s.
            var target = root.transform.position + side.normalized * Mathf.Min(GrabDistance, side.magnitude);
            target.y = grabY;
            var start = p.transform.position;
            start.y = grabY;
            var next = Vector3.MoveTowards(start, target, Time.deltaTime * 1.7f);
            var cameraHeight = p.gameplayCamera != null ? Mathf.Max(.1f, p.gameplayCamera.transform.position.y - p.transform.position.y) : 1.6f;
            // The lift puts the camera at face height, clamped between 0 and Height above the grab
            // floor.
            var requested = Mathf.Clamp(lift.y - grabY - cameraHeight, 0, Height);
            var age = clock - since;
            const double riseStart = 2.15;
            const double riseDuration = .55;
            // From 2.15 s into the grab a smoothstep over 0.55 s fades the lift out. At 2.425 s
            // raw is 0.5 and half the lift remains; at 2.7 s none remains. The fall speed then
            // rises to at least 6 or 3 × Height per second.
            var raw = Mathf.Clamp01((float)((age - riseStart) / riseDuration));
            requested *= 1f - raw * raw * (3f - 2f * raw);
            next.y = Mathf.MoveTowards(p.transform.position.y, grabY + requested, Time.deltaTime * (raw > 0 ? Mathf.Max(6f, Height * 3f) : 6f));
            var forwardGoal = next;
            forwardGoal.y = grabY;
            // The horizontal step must stay on clear floor and the whole capsule move must be
            // unobstructed, or the grab is cancelled rather than moving the player into geometry.
            if (!ClearFloorSegment(start, forwardGoal) || !ClearBodyMove(p, next)) { CancelGrab(); return; }
            // Fall gravity is reset every frame so the controller's own gravity does not fight the
            // lift.
            p.ResetFallGravity();
            p.thisController.Move(next - p.transform.position);
            lastHeldPosition = p.transform.position;
            if (p.gameplayCamera != null)
            {
                var direction = lift - p.gameplayCamera.transform.position;
                // The camera turns toward the face with frame-rate-independent smoothing.
                // ReleaseLocal restores its saved local rotation.
                if (direction.sqrMagnitude > .01f) p.gameplayCamera.transform.rotation = Quaternion.Slerp(p.gameplayCamera.transform.rotation, Quaternion.LookRotation(direction), 1f - Mathf.Exp(-14f * Time.deltaTime));
            }
        }

        /// <summary>
        /// Casts the controller's own capsule along the move. The radius is the controller radius
        /// in world scale, whichever of the x or z axis is larger, minus a 0.025 margin and kept at
        /// least 0.01.
        /// </summary>
        private bool ClearBodyMove(PlayerControllerB p, Vector3 next)
        {
            var controller = p.thisController;
            var delta = next - p.transform.position;
            if (delta.sqrMagnitude < .000001f) return true;
            var segment = Mathf.Max(0, controller.height * .5f - controller.radius);
            var lower = controller.transform.TransformPoint(controller.center - Vector3.up * segment);
            var upper = controller.transform.TransformPoint(controller.center + Vector3.up * segment);
            var clearance = Mathf.Max(.01f, Mathf.Max(
                Vector3.Distance(controller.transform.position, controller.transform.TransformPoint(Vector3.right * controller.radius)),
                Vector3.Distance(controller.transform.position, controller.transform.TransformPoint(Vector3.forward * controller.radius))) - .025f);
            return !Physics.CapsuleCast(lower, upper, clearance, delta.normalized, delta.magnitude, Walls, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Always releases locally, but reports each grab sequence only once. The host releases the
        /// machine directly and forces an immediate think, path and send; a client sends request
        /// kind 2 instead.
        /// </summary>
        private void CancelGrab()
        {
            ReleaseLocal();
            if (cancelledSequence == sequence) return;
            cancelledSequence = sequence;
            if (Host && mind != null)
            {
                JackDirector.Released(Player(mind.Target), clock);
                mind.Release(clock);
                nextThink = nextPath = nextSend = 0;
            }
            else SendRequest(2);
        }

        private void ReleaseLocal()
        {
            if (held != null)
            {
                // If this client is left in the air on release, settle only onto a clear
                // floor surface at the original grab height.
                var releasePosition = held.transform.position;
                releasePosition.y = grabY;
                // Only the local, still valid player who is more than 0.01 m above the grab height
                // gets settled.
                if (held == Local && Valid(held) && held.thisController != null && held.thisController.enabled && held.transform.position.y > grabY + .01f)
                {
                    RaycastHit below;
                    // The drop to grab height happens only if the player moved less than 0.5 m
                    // since the last held frame and there is safe floor within 0.18 m of the grab
                    // height; otherwise they are left where they are.
                    if ((held.transform.position - lastHeldPosition).sqrMagnitude < .25f && SafeGround(releasePosition)
                        && Physics.Raycast(releasePosition + Vector3.up * .35f, Vector3.down, out below, .7f, Walls, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(below.point.y - grabY) < .18f)
                        held.thisController.Move(releasePosition - held.transform.position);
                }
                held.disableMoveInput = oldMove;
                held.disableLookInput = oldLook;
                held.inSpecialInteractAnimation = oldSpecial;
                held.ResetFallGravity();
                if (held.gameplayCamera != null) held.gameplayCamera.transform.localRotation = oldCamera;
            }
            // Cleared even when nothing was held, so calling this again is harmless.
            held = null;
            heldSequence = uint.MaxValue;
        }

        /// <summary>
        /// Returns true for any accepted hit, even on a client. A client sends at most one provoke
        /// request every 0.3 s, and only for hits by the local player.
        /// </summary>
        internal bool Hit(int force, PlayerControllerB hitter)
        {
            if (force <= 0 || !enabled || !Valid(hitter) || root == null) return false;
            if (Host) Provoke(hitter);
            else if (hitter == Local && Time.unscaledTime - lastHitRequest > .3f)
            {
                lastHitRequest = Time.unscaledTime;
                SendRequest(1);
            }
            return true;
        }

        private void Provoke(PlayerControllerB hitter)
        {
            // A hit provokes only if the hitter is visible within 6 m; on success the actor aims
            // at where the hitter stands and re-evaluates at once.
            if (!enabled || mind == null || !Valid(hitter) || !Visible(hitter, 6)) return;
            var index = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, hitter);
            if (mind.Provoke(clock, index))
            {
                lastSeenPosition = hitter.transform.position;
                nextThink = nextPath = nextSend = 0;
            }
        }

        /// <summary>
        /// Request layout is seed (4 bytes), key hash (4) and kind (1): 9 bytes in total. Kind 0
        /// asks for a snapshot, 1 reports a hit and 2 cancels a grab.
        /// </summary>
        private void SendRequest(byte kind)
        {
            if (registered == null || !registered.IsListening || world == null) return;
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                var seed = world.Seed;
                var key = world.KeyHash;
                writer.WriteValueSafe(ref seed);
                writer.WriteValueSafe(ref key);
                writer.WriteValueSafe(ref kind);
                registered.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private void Request(ulong sender, FastBufferReader reader)
        {
            // Ignores requests shorter than 9 bytes, requests on non-hosts, and requests sent
            // while the actor is gone or belongs to another world.
            if (!Host || root == null || mind == null || world == null || JackDirector.World != world || reader.Length < 9) return;
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out int key);
            reader.ReadValueSafe(out byte kind);
            // The seed and key hash must match this world, so requests meant for another level or
            // visit are dropped.
            if (seed != world.Seed || key != world.KeyHash) return;
            if (kind == 0) { Send(sender); return; }
            // The sender is resolved to the valid player owned by that client id; hits and cancels
            // only ever act for that player.
            var player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == sender && Valid(x));
            if (player == null) return;
            if (kind == 1) Provoke(player);
            else if (kind == 2 && mind.State == JackState.Grab && Player(mind.Target) == player)
            {
                JackDirector.Released(player, clock);
                mind.Release(clock);
                nextThink = nextPath = nextSend = 0;
            }
        }

        /// <summary>
        /// With a client id the snapshot answers one request; otherwise it goes to everyone.
        /// Delivery is unreliable, and clients discard out-of-order packets by time.
        /// </summary>
        private void Send(ulong? client = null)
        {
            if (registered == null || !registered.IsListening || root == null || mind == null) return;
            using (var writer = new FastBufferWriter(96, Allocator.Temp))
            {
                var seed = world.Seed;
                var key = world.KeyHash;
                var active = (byte)(enabled ? 1 : 0);
                var state = (int)mind.State;
                var target = mind.Target;
                var stateSince = mind.Since;
                var sequence = mind.Sequence;
                var position = root.transform.position;
                var rotation = root.transform.rotation;
                writer.WriteValueSafe(ref seed);
                writer.WriteValueSafe(ref key);
                writer.WriteValueSafe(ref active);
                writer.WriteValueSafe(ref scale);
                writer.WriteValueSafe(ref clock);
                writer.WriteValueSafe(ref state);
                writer.WriteValueSafe(ref target);
                writer.WriteValueSafe(ref stateSince);
                writer.WriteValueSafe(ref sequence);
                // The payload is 4+4+1+4+8+4+4+8+4+12+16 = 69 bytes, the minimum length Receive
                // accepts.
                writer.WriteValueSafe(ref position);
                writer.WriteValueSafe(ref rotation);
                if (client.HasValue) registered.CustomMessagingManager.SendNamedMessage(StateMessage, client.Value, writer, NetworkDelivery.Unreliable);
                else registered.CustomMessagingManager.SendNamedMessageToAll(StateMessage, writer, NetworkDelivery.Unreliable);
            }
        }

        private void Receive(ulong sender, FastBufferReader reader)
        {
            // Only clients accept snapshots, and only from the server id and while this actor
            // belongs to the current world.
            if (Host || sender != NetworkManager.ServerClientId || root == null || JackDirector.World != world || world == null || reader.Length < 69) return;
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out int key);
            reader.ReadValueSafe(out byte active);
            reader.ReadValueSafe(out float receivedScale);
            reader.ReadValueSafe(out double packet);
            reader.ReadValueSafe(out int receivedState);
            reader.ReadValueSafe(out int receivedTarget);
            reader.ReadValueSafe(out double stateSince);
            reader.ReadValueSafe(out uint packetSequence);
            reader.ReadValueSafe(out Vector3 pos);
            reader.ReadValueSafe(out Quaternion rot);
            // Rejects wrong-world packets, a flag other than 0 or 1, a scale outside 0.6–2, a
            // state outside 0–3, non-finite times, a packet not newer than the last one, or a
            // state start later than the packet itself.
            if (seed != world.Seed || key != world.KeyHash || active > 1 || !float.IsFinite(receivedScale) || receivedScale < .6f || receivedScale > 2 || receivedState < 0 || receivedState > 3 || double.IsNaN(packet) || double.IsInfinity(packet) || packet <= lastPacket || stateSince > packet || double.IsNaN(stateSince) || double.IsInfinity(stateSince)) return;
            // The position must be finite and within 220 m of at least one local waypoint.
            if (!float.IsFinite(pos.x) || !float.IsFinite(pos.y) || !float.IsFinite(pos.z) || !waypoints.Any(p => (p - pos).sqrMagnitude < 220f * 220f)) return;
            var lengthSquared = rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w;
            // The rotation's squared length must lie in 0.9–1.1, and the target must be -1 or a
            // valid player index.
            if (!float.IsFinite(lengthSquared) || lengthSquared < .9f || lengthSquared > 1.1f || receivedTarget < -1 || receivedTarget >= StartOfRound.Instance.allPlayerScripts.Length) return;
            enabled = active == 1;
            scale = receivedScale;
            // The received scale resizes the skin, collider and scan node, so Height and
            // GrabDistance follow the host's scale.
            view.SetScale(receivedScale);
            body.radius = .32f * receivedScale;
            body.height = Height;
            body.center = Vector3.up * (Height * .5f);
            scan.transform.localPosition = Vector3.up * (2.25f * receivedScale);
            root.SetActive(enabled);
            state = (JackState)receivedState;
            target = receivedTarget;
            since = stateSince;
            sequence = packetSequence;
            receivedPosition = pos;
            receivedRotation = rot;
            lastPacket = packet;
            // The first snapshot snaps the body into place; later ones only move the smoothing
            // target that Tick lerps toward.
            if (!hasSnapshot) root.transform.SetPositionAndRotation(pos, rot);
            hasSnapshot = true;
        }

        /// <summary>
        /// Releases any hold and unregisters the handlers before destroying the object. All
        /// sequences, sentinels and timers are reset so a later BeginVisit starts fresh, but the
        /// random generator and skin are reassigned only there.
        /// </summary>
        internal void EndVisit()
        {
            ReleaseLocal();
            Unregister();
            if (root != null) Object.Destroy(root);
            root = null;
            agent = null;
            body = null;
            voice = scare = steps = null;
            mind = null;
            waypoints.Clear();
            state = JackState.Roam;
            target = -1;
            sequence = 0;
            since = clock = 0;
            lastPacket = -1;
            nextSend = nextThink = nextPath = nextSync = nextStep = 0;
            hasSnapshot = false;
            presentedSequence = cancelledSequence = uint.MaxValue;
        }
    }
}

/*
 * Runs the Jack mod end to end on a simulated level: each test builds a level, starts the plugin,
 * advances time with Level.Run and reads the captured console log, the status strings and the
 * scene. Helpers find Jack's body by the name of its hitbox object and place players relative to
 * it, so they work only after Start has let him spawn. The network tests take host packets from
 * the outbox, switch to a client with StartClient and Begin, and feed the same packets back. The
 * last test drives JackBehaviour alone on a made-up clock.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using JackSkellington;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

// The game's singletons are static: the tests of this one class run one at a time, each on a scene of its own.
public sealed class JackTests : IDisposable
{
    /// <summary>
    /// Path from Jack's visual root to the head bone; the looks and grab tests append child names
    /// to it to reach the head variants.
    /// </summary>
    const string Head = "JackArticulatedVisual/Hips/Spine/Chest/Neck/UpperNeck/Head/";
    /// <summary>
    /// Shared by all instances and increased before each level is built, so the first test gets
    /// seed 101 and every later instance a different one.
    /// </summary>
    static int seed = 100;
    /// <summary>
    /// Taken before the constructor redirects output, so Dispose can put the real console back.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new();
    /// <summary>
    /// Built as a field, so each test gets a fresh level before the constructor body runs.
    /// </summary>
    readonly Level level = Level.Build(++seed);
    JackPlugin plugin;

    /// <summary>
    /// Everything the mod prints goes into log, which the tests search for tags such as JACK_READY.
    /// </summary>
    public JackTests() => Console.SetOut(log);
    public void Dispose() { GameObject.UnloadScene(); Console.SetOut(console); }

    string Log => log.ToString();
    /// <summary>
    /// The first actor the director holds; the tests read it as Jack himself.
    /// </summary>
    static JackActor Jack => JackDirector.Actors[0];
    /// <summary>
    /// First throws unless a hitbox object with that name exists, so call it only once the named
    /// character has spawned.
    /// </summary>
    static Transform Body(string name = "JackSkellington") => Object.FindObjectsOfType<JackHitbox>().First(h => h.gameObject.name == name).transform;
    static AudioSource Source(string name) => Body().Find(name).GetComponent<AudioSource>();
    /// <summary>
    /// Calls the private SafeGrab check by reflection, so the theory can test the placement rules
    /// without waiting for a grab.
    /// </summary>
    static bool SafeGrab(PlayerControllerB p) => (bool)typeof(JackActor).GetMethod("SafeGrab", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Jack, new object[] { p });
    /// <summary>
    /// Builds a client request the way the host test expects: seed bytes, key hash bytes, then one
    /// kind byte. The client test finds that kind byte at index 8.
    /// </summary>
    static byte[] Request(byte kind) => BitConverter.GetBytes(JackDirector.World.Seed).Concat(BitConverter.GetBytes(JackDirector.World.KeyHash)).Append(kind).ToArray();

    /// <summary>
    /// The plugin component starts the mod when added. With generated false the dungeon counts as
    /// unfinished, so the load can be checked before anyone spawns.
    /// </summary>
    void Start(bool generated = true)
    {
        plugin = new GameObject("BepInEx").AddComponent<JackPlugin>();
        level.Manager.dungeonFinishedGeneratingForAllPlayers = generated;
        Level.Run(.1f);
    }

    /// <summary>
    /// Sets the player inside and puts them distance along x from Jack's body, on the positive side
    /// or, with side -1, the negative one, facing back toward him.
    /// </summary>
    static void Place(PlayerControllerB p, float distance, float side = 1)
    {
        p.isInsideFactory = true;
        p.transform.position = Body().position + new Vector3(side * distance, 0, 0);
        p.transform.rotation = Quaternion.LookRotation(new Vector3(-side, 0, 0));
    }

    [Fact]
    public void Load_starts_the_logger_clips_and_scanner_patch()
    {
        // Nothing spawns here, so only the clips, the patch and the log are checked.
        Start(false);
        Assert.NotNull(JackAudio.Chase); Assert.NotNull(JackAudio.Scare); Assert.NotNull(JackAudio.Step);
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(HUDManager), "AssignNewNodes")).Postfixes, p => p.owner == "SylaRa.JackSkellington");
        Assert.DoesNotContain("CIRCUS_JACK_AUDIO_MISSING", Log);
    }

    [Fact]
    public void Load_goes_on_without_a_sound()
    {
        Start(false);
        // Loads the sounds again from the temp folder, so chase-voice.wav's sibling jack-chase.wav
        // is missing; finishing the dungeon afterwards shows the visit still goes ahead.
        JackAudio.Initialize(plugin, Path.GetTempPath());
        level.Manager.dungeonFinishedGeneratingForAllPlayers = true;
        Level.Run(.1f);
        Assert.Contains("CIRCUS_JACK_AUDIO_MISSING jack-chase.wav", Log);
        Assert.Contains("JACK_READY variant=1", Log);
    }

    [Fact]
    public void Visit_places_both_away_from_the_entrance_and_ends_in_orbit()
    {
        Start();
        Assert.Contains("JACK_READY variant=0 enabled=True host=True height=2.8 world=41 Experimentation", Log);
        Assert.Contains("JACK_READY variant=1", Log);
        foreach (var name in new[] { "JackSkellington", "PumpkinKing" })
        {
            // (0,0,-37) is the entrance point that the bridge test also passes to Register; each
            // character must spawn more than 18 units from it and stand on the NavMesh.
            Assert.True(Vector3.Distance(Body(name).position, new Vector3(0, 0, -37)) > 18);
            Assert.True(NavMesh.SamplePosition(Body(name).position, out _, .1f, -1));
        }
        // Going back to the ship phase ends the visit and removes both bodies.
        level.Round.inShipPhase = true;
        Level.Run(.1f);
        Assert.Equal("inactive", WorldBridge.Status);
        Assert.Empty(Object.FindObjectsOfType<JackHitbox>());
    }

    [Fact]
    public void Bridge_registers_once_and_ends_on_unregister_or_a_destroyed_root()
    {
        Start(false);
        var root = level.Dungeon.transform;
        var nodes = level.Manager.insideAINodes.Select(n => n.transform.position).ToArray();
        void Register() => WorldBridge.Register("Tower", 7, root, nodes, new Vector3(0, 0, -37), null, p => true, p => true, null, -1);
        // Two calls still leave two JACK_READY lines, the count a single visit logs in the visit
        // test, so the second call adds no characters.
        Register(); Register();
        Assert.Equal(2, Log.Split("JACK_READY").Length - 1);
        Assert.Contains("variant=1 enabled=True state=Roam", WorldBridge.Status);
        Assert.False(WorldBridge.IsHolding(level.Local));
        WorldBridge.Unregister(root);
        Assert.Equal("inactive", WorldBridge.Status);
        Register();
        // The root is destroyed without Unregister; one frame is enough for the bridge to notice
        // and go inactive.
        Object.Destroy(level.Dungeon);
        Level.Run(.1f);
        Assert.Equal("inactive", WorldBridge.Status);
    }

    [Fact]
    public void Looks_split_the_head_and_give_the_pumpkin_its_own()
    {
        Start();
        Assert.Contains("JACK_SKINS_READY joints=8 headVariants=3 originalHeadPartitioned=True", Log);
        // Counts triangles per submesh: the index length of each submesh divided by three.
        int[] Triangles(string path) { var mesh = Body().Find("JackArticulatedVisual/" + path).GetComponent<SkinnedMeshRenderer>().sharedMesh; return new[] { mesh.GetTriangles(0).Length / 3, mesh.GetTriangles(1).Length / 3 }; }
        Assert.Equal(new[] { 3, 1 }, Triangles("JackBodyLOD0"));
        Assert.Equal(new[] { 0, 4 }, Triangles("OriginalSkull/JackOriginalHeadLOD0"));
        Assert.Single(Body().Find("JackArticulatedVisual").GetComponent<LODGroup>().lods);
        var pumpkin = Body("PumpkinKing");
        Assert.False(pumpkin.Find("JackArticulatedVisual/OriginalSkull").gameObject.activeSelf);
        Assert.True(pumpkin.Find(Head + "pumpkin").gameObject.activeSelf);
        Assert.False(pumpkin.Find(Head + "pumpkin_scare").gameObject.activeSelf);
    }

    [Fact]
    public void Looks_fail_on_a_truncated_skin_and_spawn_nothing()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var folder = Directory.CreateDirectory(Path.Combine(directory, "characters")).FullName;
        // Copies the real character files into a temp folder so the skin can be damaged without
        // touching the test build.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "characters"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var skin = Path.Combine(folder, "jack.cskin");
        // Keeps only the first 100 bytes, so reading the skin fails with InvalidDataException and
        // neither character spawns.
        File.WriteAllBytes(skin, File.ReadAllBytes(skin)[..100]);
        Start(false);
        JackSkins.Initialize(directory);
        level.Manager.dungeonFinishedGeneratingForAllPlayers = true;
        Level.Run(.1f);
        Assert.Contains("JACK_SKIN_FAILED System.IO.InvalidDataException", Log);
        Assert.Equal("not spawned; not spawned", WorldBridge.Status);
    }

    [Fact]
    public void Roam_walks_with_footsteps_and_opens_the_door_he_passes()
    {
        Start();
        var start = Body().position;
        // Three seconds of roaming must carry him more than 3 units, play a step sound and open
        // the level's door.
        Level.Run(3);
        Assert.True(Vector3.Distance(start, Body().position) > 3);
        Assert.Contains(JackAudio.Step, Source("Footsteps").oneShots);
        Assert.True(level.Door.boolValue);
        Assert.True(level.Door.GetComponent<DoorLock>().isDoorOpened);
        Assert.Contains("state=Roam", Jack.Status);
    }

    [Fact]
    public void Chase_follows_a_seen_player_with_his_voice_and_gives_up_when_he_is_gone()
    {
        Start();
        Place(level.Local, 15);
        Level.Run(.5f);
        Assert.Contains("CIRCUS_JACK_STATE Chase target=0", Log);
        Assert.True(Source("ChaseVoice").isPlaying);
        Assert.True(level.Round.fearLevel > 0);
        // Once the target is no longer inside he is treated as gone; half a second later Jack is
        // roaming with no target and the voice has stopped.
        level.Local.isInsideFactory = false;
        Level.Run(.5f);
        Assert.Contains("state=Roam target=-1", Jack.Status);
        Assert.False(Source("ChaseVoice").isPlaying);
    }

    [Fact]
    public void Roam_does_not_see_a_player_behind_a_wall()
    {
        Start();
        // A thin tall box stands 4 units out, between Jack and the player placed 8 units away, so
        // no chase starts.
        level.Box(Body().position + new Vector3(4, 1.5f, 0), new Vector3(.2f, 3, 6));
        Place(level.Local, 8);
        Level.Run(.5f);
        Assert.Contains("state=Roam", Jack.Status);
    }

    [Fact]
    public void Grab_lifts_the_player_to_his_face_then_sets_him_down_and_retreats()
    {
        Start();
        // At 2.2 units the player is close enough for a grab within two seconds.
        Place(level.Local, 2.2f);
        var camera = level.Local.gameplayCamera.transform.localRotation;
        float top = 0;
        // The callback runs each frame and keeps the greatest height, since the lift is only seen
        // mid-grab.
        Level.Run(2, () => top = Mathf.Max(top, level.Local.transform.position.y));
        Assert.Contains("state=Grab target=0", Jack.Status);
        Assert.True(level.Local.disableMoveInput && level.Local.disableLookInput && WorldBridge.IsHolding(level.Local));
        Assert.True(top > .8f);
        Assert.Equal(1, level.Round.fearLevel);
        Assert.Equal(ScreenShakeType.Big, level.Hud.shake);
        Assert.Contains(JackAudio.Scare, Source("Scare").oneShots);
        Assert.True(Body().Find(Head + "jack_scare").gameObject.activeSelf);
        Assert.False(Body().Find("JackArticulatedVisual/OriginalSkull").gameObject.activeSelf);
        // After 1.6 more seconds the grab is over: input returns, the player is back at height 0
        // and the camera rotation is as before.
        Level.Run(1.6f);
        Assert.Contains("state=Retreat", Jack.Status);
        Assert.False(level.Local.disableMoveInput || level.Local.disableLookInput);
        Assert.Equal(0, level.Local.transform.position.y, 2);
        Assert.Equal(camera, level.Local.gameplayCamera.transform.localRotation);
        Assert.False(Body().Find(Head + "jack_scare").gameObject.activeSelf);
    }

    [Fact]
    public void Grab_that_turns_unsafe_is_cancelled()
    {
        Start();
        Place(level.Local, 2.2f);
        Level.Run(1);
        Assert.True(WorldBridge.IsHolding(level.Local));
        // Pushing the held player 3 units along z makes the hold unsafe; within one frame the hold
        // is dropped and Jack retreats.
        level.Local.thisController.Move(new Vector3(0, 0, 3));
        Level.Run(.1f);
        Assert.False(WorldBridge.IsHolding(level.Local) || level.Local.disableMoveInput);
        Assert.Contains("state=Retreat", Jack.Status);
        // Right after the cancel the director still refuses to hold this player.
        Assert.False(JackDirector.CanHold(level.Local, Jack));
    }

    [Theory]
    [InlineData("safe", true)]
    [InlineData("height", false)]
    [InlineData("entrance", false)]
    [InlineData("air", false)]
    [InlineData("wall", false)]
    [InlineData("released", false)]
    public void Grab_is_refused_in_unsafe_places(string place, bool safe)
    {
        Start();
        Place(level.Local, 2.5f);
        var at = level.Local.transform.position;
        // A 0.5 high box under the player with the player raised onto it; a small step up is
        // enough to refuse.
        if (place == "height") { level.Box(at + new Vector3(0, .25f, 0), new Vector3(1, .5f, 1)); level.Local.transform.position = at + Vector3.up * .5f; }
        // Three units from the entrance point.
        if (place == "entrance") level.Local.transform.position = new Vector3(0, 0, -34);
        if (place == "air") level.Local.thisController.isGrounded = false;
        // The box sits 0.5 units toward Jack from the player, so a wall stands between them.
        if (place == "wall") level.Box(at - new Vector3(.5f, -.5f, 0), new Vector3(.1f, 1, 2));
        // Marks the player as just released, which alone makes a new grab unsafe.
        if (place == "released") JackDirector.Released(level.Local, Time.time);
        Assert.Equal(safe, SafeGrab(level.Local));
    }

    [Fact]
    public void Hit_provokes_a_chase_of_the_hitter()
    {
        Start();
        level.Other.isInsideFactory = true;
        Place(level.Other, 8);
        // Other is chased first, so the test can see the chase move to the player who hits.
        Level.Run(.3f);
        Assert.Contains("state=Chase target=1", Jack.Status);
        Place(level.Local, 4, -1);
        var hittable = Body().GetComponent<IHittable>();
        // A hit with force 0 is refused and keeps the chase on Other; a hit with force 1 is taken
        // and retargets to player 0.
        Assert.False(hittable.Hit(0, Vector3.forward, level.Local));
        Level.Run(.2f);
        Assert.Contains("state=Chase target=1", Jack.Status);
        Assert.True(hittable.Hit(1, Vector3.forward, level.Local));
        Level.Run(.1f);
        Assert.Contains("state=Chase target=0", Jack.Status);
    }

    [Theory]
    [InlineData(true, 10, true)]
    [InlineData(false, 10, false)]
    [InlineData(true, 50, false)]
    public void Scan_names_him_for_a_player_inside_within_range(bool inside, float distance, bool named)
    {
        Start();
        Place(level.Local, distance);
        level.Local.isInsideFactory = inside;
        level.Hud.PingScan(level.Local);
        Assert.Equal(named, level.Hud.nodesOnScreen.Any(n => n.headerText == "Jack Skellington"));
    }

    [Fact]
    public void Multiplayer_host_sends_ten_a_second_and_a_client_follows()
    {
        Start();
        var outbox = level.Network.CustomMessagingManager.Outbox;
        outbox.Clear();
        Level.Run(1);
        var packets = outbox.Where(m => m.Name == "SylaRa.JackSkellington.State.0").ToArray();
        // One second of hosting should give about ten state packets, with one packet of slack
        // either way.
        Assert.InRange(packets.Length, 9, 11);
        level.Network.StartClient();
        // After switching to a client, Begin is called again so the director starts in client mode
        // and sends a request of kind 0.
        JackDirector.Begin(JackDirector.World);
        outbox.Clear();
        Level.Run(.1f);
        Assert.Contains(outbox, m => m.Name == "SylaRa.JackSkellington.Request.0" && m.Data[8] == 0);
        level.Network.CustomMessagingManager.Deliver("SylaRa.JackSkellington.State.0", 0, packets[^1].Data);
        Assert.Contains("state=Roam", Jack.Status);
        Assert.Contains("authority=client", Jack.Status);
        var sent = packets[^1].Data;
        // The floats at bytes 41, 45 and 49 of the last packet must match the body's position on
        // the client exactly.
        Assert.Equal(new Vector3(BitConverter.ToSingle(sent, 41), BitConverter.ToSingle(sent, 45), BitConverter.ToSingle(sent, 49)), Body().position);
        Place(level.Local, 3);
        // On a client a hit is passed on as a request of kind 1 rather than being applied locally.
        Assert.True(Body().GetComponent<IHittable>().Hit(1, Vector3.forward, level.Local));
        Assert.Contains(outbox, m => m.Name == "SylaRa.JackSkellington.Request.0" && m.Data[8] == 1);
    }

    [Fact]
    public void Multiplayer_client_rejects_wrong_old_and_broken_packets()
    {
        Start();
        var outbox = level.Network.CustomMessagingManager.Outbox;
        Level.Run(.2f);
        var packet = outbox.Last(m => m.Name == "SylaRa.JackSkellington.State.0").Data;
        level.Network.StartClient();
        JackDirector.Begin(JackDirector.World);
        void Deliver(byte[] data) => level.Network.CustomMessagingManager.Deliver("SylaRa.JackSkellington.State.0", 0, data);
        Deliver(packet);
        // Each copy adds 1 to the double at byte 13 and sets byte 37 to 99, which the status shows
        // as sequence=99, then writes the given bytes at the given offset.
        byte[] Changed(int at, params byte[] bytes)
        {
            var copy = (byte[])packet.Clone();
            BitConverter.GetBytes(BitConverter.ToDouble(packet, 13) + 1).CopyTo(copy, 13);
            copy[37] = 99;
            bytes.CopyTo(copy, at);
            return copy;
        }
        // The first two change bytes 0–3 and 4–7, the third zeroes 16 bytes from 53, the fourth
        // undoes the increment at 13; none may be applied.
        Deliver(Changed(0, 1, 2, 3, 4));
        Deliver(Changed(4, 1, 2, 3, 4));
        Deliver(Changed(53, new byte[16]));
        Deliver(Changed(13, packet[13..21]));
        Assert.DoesNotContain("sequence=99", Jack.Status);
        // With no extra bytes the copy is only newer, so it is accepted.
        Deliver(Changed(0));
        Assert.Contains("sequence=99", Jack.Status);
    }

    [Fact]
    public void Multiplayer_host_applies_a_client_hit_and_cancelled_grab()
    {
        Start();
        level.Other.isInsideFactory = true;
        Place(level.Other, 4);
        // Client 1 sends a request of kind 1, which the host applies as a hit by player 1.
        level.Network.CustomMessagingManager.Deliver("SylaRa.JackSkellington.Request.0", 1, Request(1));
        Level.Run(.05f);
        Assert.Contains("state=Chase target=1", Jack.Status);
        Level.Run(1);
        Assert.Contains("state=Grab target=1", Jack.Status);
        // Kind 2 while player 1 is held sends Jack into Retreat.
        level.Network.CustomMessagingManager.Deliver("SylaRa.JackSkellington.Request.0", 1, Request(2));
        Level.Run(.05f);
        Assert.Contains("state=Retreat", Jack.Status);
    }

    [Fact]
    public void Unload_ends_the_visit_and_destroys_what_was_loaded()
    {
        Start();
        var renderer = Body().Find("JackArticulatedVisual/JackBodyLOD0").GetComponent<SkinnedMeshRenderer>();
        // Captured before unload so their destruction can be checked afterwards; Unity objects
        // compare equal to null once destroyed.
        var (mesh, material) = (renderer.sharedMesh, renderer.sharedMaterials[0]);
        var texture = (Texture2D)material.properties["_BaseColorMap"];
        var clip = JackAudio.Chase;
        Object.Destroy(plugin.gameObject);
        Assert.Equal("inactive", WorldBridge.Status);
        Assert.True(mesh == null && material == null && texture == null && clip == null);
        Assert.Empty(Object.FindObjectsOfType<JackHitbox>());
    }

    [Fact]
    public void Behaviour_follows_its_rules()
    {
        var mind = new JackBehaviour();
        // Times are seconds on the test's own clock. A step at 0 with target 0 and the third flag
        // set starts a chase.
        mind.Step(0, 0, true, false, false);
        Assert.Equal((JackState.Chase, 0, 1u), (mind.State, mind.Target, mind.Sequence));
        mind.Step(2, 0, false, true, false);
        // Two and a half seconds after the last step with a flag set he still chases; three and a
        // half seconds after it he roams with target -1.
        mind.Step(4.5, 0, false, false, false);
        Assert.Equal(JackState.Chase, mind.State);
        mind.Step(5.5, 0, false, false, false);
        Assert.Equal((JackState.Roam, -1), (mind.State, mind.Target));
        mind.Step(10, 1, true, false, false);
        // A chase running from 10 to 30.5 turns into Retreat.
        mind.Step(30.5, 1, true, false, false);
        Assert.Equal(JackState.Retreat, mind.State);
        // Retreat still holds at 36 and turns into Roam at 36.6.
        mind.Step(36, 1, true, false, false);
        Assert.Equal(JackState.Retreat, mind.State);
        mind.Step(36.6, -1, false, false, false);
        Assert.Equal(JackState.Roam, mind.State);
        mind.Step(40, 0, true, false, false);
        // With all three flags set he grabs, and Since records the grab time 40.2.
        mind.Step(40.2, 0, true, true, true);
        Assert.Equal((JackState.Grab, 40.2), (mind.State, mind.Since));
        // A provoke during the grab is refused.
        Assert.False(mind.Provoke(41, 1));
        // The grab still holds 2.9 seconds in and has ended in Retreat by 3.1 seconds.
        mind.Step(43.1, 0, true, true, true);
        Assert.Equal(JackState.Grab, mind.State);
        mind.Step(43.3, 0, true, true, true);
        Assert.Equal(JackState.Retreat, mind.State);
        // A provoke at 44 is taken; another half a second later is refused.
        Assert.True(mind.Provoke(44, 1));
        Assert.False(mind.Provoke(44.5, 1));
        mind.Step(45, 1, true, true, true);
        // Releasing the grab begun at 45 leaves Retreat on target 1, with the sequence at 11 by
        // the end of this run.
        mind.Release(46);
        Assert.Equal((JackState.Retreat, 1, 11u), (mind.State, mind.Target, mind.Sequence));
    }
}

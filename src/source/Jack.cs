/*
 * Builds the runtime pieces of an animated character: scan-node labels for the HUD, a hittable
 * collider that forwards damage to its actor, a bone-animated model read from files on disk, world
 * registration for JackDirector, and audio clips. JackScanNodes builds scan nodes and keeps them
 * in one shared target list, and a Harmony postfix on the HUD's node assignment walks that list
 * and offers visible, in-range nodes to the game's own scan routine. JackSkins loads meshes,
 * materials and textures once into static fields; Create then builds a bone hierarchy and LOD
 * renderers per instance and returns a JackSkinView that samples clips onto those bones.
 * WorldBridge hands a JackWorld to JackDirector and ends the visit when the same root is
 * unregistered, and the Dispose methods release the shared assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace JackSkellington;

/// <summary>
/// Collider-side hit receiver. Only force and the hitting player reach the actor; direction, sound
/// flag and hit id are ignored, and with no actor attached the hit reports false.
/// </summary>
public sealed class JackHitbox : MonoBehaviour, IHittable
{
    internal JackActor Actor;
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => Actor != null && Actor.Hit(force, playerWhoHit);
}

[HarmonyPatch(typeof(HUDManager), "AssignNewNodes")]
static class JackScanner
{
    /// <summary>
    /// Delegate bound once to the HUD's non-public AttemptScanNode, so each call skips reflection
    /// lookup.
    /// </summary>
    static readonly Action<HUDManager, ScanNodeProperties, int, PlayerControllerB> attempt = AccessTools.MethodDelegate<Action<HUDManager, ScanNodeProperties, int, PlayerControllerB>>(AccessTools.Method(typeof(HUDManager), "AttemptScanNode"));
    /// <summary>
    /// Runs after the game has assigned its own nodes. Each registered target is offered in
    /// addition to whatever the game already found.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(HUDManager __instance, PlayerControllerB playerScript)
    {
        if (JackDirector.World == null || playerScript == null || playerScript.isPlayerDead || playerScript.gameplayCamera == null) return;
        foreach (var target in JackScanNodes.Targets)
        {
            // Targets only show to players on the same side of the facility entrance, so an inside
            // node is skipped for a player outside.
            if (target == null || target.Node == null || !target.Node.isActiveAndEnabled || target.Inside != playerScript.isInsideFactory) continue;
            var node = target.Node;
            // Squared distances avoid a square root. With maxRange 45 the limit is 2025, so a node
            // 40 units away (1600) passes and one 46 away (2116) is skipped.
            if ((node.transform.position - playerScript.transform.position).sqrMagnitude >= node.maxRange * node.maxRange) continue;
            var viewport = playerScript.gameplayCamera.WorldToViewportPoint(node.transform.position);
            // z at or below zero means the node is behind the camera; x and y outside 0..1 mean it
            // is off screen.
            if (viewport.z <= 0 || viewport.x < 0 || viewport.x > 1 || viewport.y < 0 || viewport.y > 1) continue;
            // Every accepted node is passed with index 0.
            attempt(__instance, node, 0, playerScript);
        }
    }
}

static class JackScanNodes
{
    internal const string MobHeader = "Surprise surprise, not a monster";
    internal const int MobRange = 45, DoorRange = 60;
    internal static readonly List<JackScanTarget> Targets = new();
    /// <summary>
    /// Finds or creates the named child under parent and resets its local transform, then reuses or
    /// adds each component. Calling it again for the same parent and name updates the existing node
    /// rather than adding a second one, and the Contains check keeps the target list free of
    /// duplicates.
    /// </summary>
    internal static ScanNodeProperties Configure(Transform parent, string name, Vector3 position, string header, int type, bool inside, int range)
    {
        var t = parent.Find(name);
        if (t == null) { t = new GameObject(name).transform; t.SetParent(parent, false); }
        t.localPosition = position; t.localRotation = Quaternion.identity; t.localScale = Vector3.one;
        int scanLayer = LayerMask.NameToLayer("ScanNode");
        // Falls back to a fixed layer index when the named layer cannot be found.
        t.gameObject.layer = scanLayer >= 0 ? scanLayer : 22;
        var node = t.GetComponent<ScanNodeProperties>() ?? t.gameObject.AddComponent<ScanNodeProperties>();
        node.enabled = true; node.headerText = header; node.subText = ""; node.nodeType = type; node.creatureScanID = -1;
        node.scrapValue = 0; node.minRange = 0; node.maxRange = range; node.requiresLineOfSight = true;
        var sphere = t.GetComponent<SphereCollider>() ?? t.gameObject.AddComponent<SphereCollider>();
        // A small trigger sphere, plus a kinematic gravity-free rigidbody below, gives the node a
        // physics presence without pushing or falling.
        sphere.enabled = true; sphere.isTrigger = true; sphere.radius = 0.45f; sphere.center = Vector3.zero;
        var body = t.GetComponent<Rigidbody>() ?? t.gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true; body.useGravity = false;
        var target = t.GetComponent<JackScanTarget>() ?? t.gameObject.AddComponent<JackScanTarget>();
        target.Node = node; target.Inside = inside;
        if (!Targets.Contains(target)) Targets.Add(target);
        return node;
    }
    internal static void Forget(JackScanTarget target) => Targets.Remove(target);
    /// <summary>
    /// Drops every target at once; the scan objects themselves are left as they are.
    /// </summary>
    internal static void EndVisit() => Targets.Clear();
}

public sealed class JackScanTarget : MonoBehaviour
{
    internal ScanNodeProperties Node;
    internal bool Inside;
    /// <summary>
    /// Unregisters itself when destroyed, so the scanner's loop does not keep a reference to a dead
    /// node.
    /// </summary>
    void OnDestroy() => JackScanNodes.Forget(this);
}

sealed class JackSkinView
{
    internal Transform Root;
    internal Transform[] Bones;
    internal GameObject OriginalHead;
    internal GameObject Normal;
    internal GameObject Scare;
    internal CharacterAssetData Data;
    int lastClip = -1;
    float nextTick;

    /// <summary>
    /// Uses a point offset in the local space of bone 5, the same bone the alternative heads are
    /// parented to in Create.
    /// </summary>
    internal Vector3 FacePosition => Bones[5].TransformPoint(new Vector3(0, .08f, -.13f));
    internal void SetScale(float scale) => Root.localScale = Vector3.one * scale;
    /// <summary>
    /// Selects a clip and head, then writes one interpolated pose. Clip 3 is used in Grab, 2 while
    /// moving in Chase or Retreat, 0 while moving in any other state, and 1 when still. In Grab
    /// only the scare head is visible.
    /// </summary>
    internal void Animate(JackState state, double elapsed, double clock, bool moving)
    {
        bool grab = state == JackState.Grab;
        if (OriginalHead != null) OriginalHead.SetActive(!grab);
        if (Normal != null) Normal.SetActive(!grab);
        Scare.SetActive(grab);
        int target = grab ? 3 : moving && (state == JackState.Chase || state == JackState.Retreat) ? 2 : moving ? 0 : 1;
        // Pose writes are limited to about 30 per second of unscaled time, but a change of clip is
        // applied at once.
        if (Time.unscaledTime < nextTick && target == lastClip) return; nextTick = Time.unscaledTime + 1f / 30f; lastClip = target;
        // Grab time is clamped to just under the clip length, so the scare clip plays once and
        // then holds near its last frame. The other clips loop on the shared clock.
        var clip = Data.Clips[target]; double when = grab ? Math.Max(0, Math.Min(clip.Duration - .001, elapsed)) : clock;
        // The double modulo wraps negative times too. For a 2-second clip with 61 frames, clock
        // 5.5 gives 1.5/2*60 = 45, so frame 45 is used; clock -0.5 also wraps to 1.5.
        double normalized = (when % clip.Duration + clip.Duration) % clip.Duration / clip.Duration * (clip.Frames - 1); int frame = (int)normalized;
        // Each sample row holds 3 root-position floats followed by 4 quaternion floats per bone. b
        // is clamped so the last frame never reads past the clip.
        int stride = 3 + Bones.Length * 4, a = frame * stride, b = Math.Min(frame + 1, clip.Frames - 1) * stride;
        float f = (float)(normalized - frame);
        // Only bone 0 is moved, by its rest position plus the animated offset. Every bone, root
        // included, gets a slerped rotation.
        Bones[0].localPosition = JackSkins.V(Data.LocalPositions[0], 0) + Vector3.Lerp(JackSkins.V(clip.Samples, a), JackSkins.V(clip.Samples, b), f);
        for (int i = 0; i < Bones.Length; i++) Bones[i].localRotation = Quaternion.Slerp(JackSkins.Q(clip.Samples, a + 3 + i * 4), JackSkins.Q(clip.Samples, b + 3 + i * 4), f);
    }
}

static class JackSkins
{
    sealed class Head
    {
        public Mesh[] Meshes;
        public Material[] Materials;
        public HeadAssetData Data;
    }

    static string folder;
    static CharacterAssetData data;
    static Mesh[] bodies, heads;
    static Material[] materials;
    static readonly Dictionary<string, Head> alternatives = new();
    static readonly List<Texture2D> textures = new();

    internal static void Initialize(string directory) => folder = Path.Combine(directory, "characters");
    /// <summary>
    /// V reads three consecutive floats as x,y,z, and Q reads four as x,y,z,w, both starting at
    /// offset o.
    /// </summary>
    internal static Vector3 V(float[] a, int o = 0) => new(a[o], a[o + 1], a[o + 2]);
    internal static Quaternion Q(float[] a, int o) => new(a[o], a[o + 1], a[o + 2], a[o + 3]);
    /// <summary>
    /// Builds a double-sided HDRP Lit material with low smoothness and no metal. Emission is set as
    /// a plain colour, with the intensity mode turned off. It throws if the shader lookup returns
    /// null.
    /// </summary>
    static Material Material(Color color, Color emission, string name)
    {
        var shader = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("HDRP/Lit not loaded yet");
        var m = new Material(shader) { name = name };
        m.SetColor("_BaseColor", color); m.SetFloat("_Metallic", 0); m.SetFloat("_Smoothness", .18f);
        m.SetFloat("_DoubleSidedEnable", 1); m.SetFloat("_CullMode", 0); m.SetFloat("_CullModeForward", 0);
        m.SetVector("_DoubleSidedConstants", new Vector4(1, 1, -1, 0)); m.EnableKeyword("_DOUBLESIDED_ON");
        m.SetColor("_EmissiveColor", emission); m.SetFloat("_UseEmissiveIntensity", 0);
        return m;
    }
    static Texture2D Texture(string name, bool normal)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Names with any directory part are rejected, so only files directly in the characters
        // folder load.
        if (Path.GetFileName(name) != name) throw new InvalidDataException("Unsafe texture path");
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, normal) { name = name, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, name)))) throw new InvalidDataException(name);
        // Colour maps are compressed, and normal maps stay uncompressed. Apply then builds mipmaps
        // and drops the CPU copy. Each texture is tracked so Dispose can destroy it.
        if (!normal) texture.Compress(true);
        texture.Apply(true, true); textures.Add(texture); return texture;
    }
    /// <summary>
    /// Loads shared assets once: the body file plus three head files. data is assigned only after
    /// everything has been built, so the early return trips only after a complete load.
    /// </summary>
    static void Load()
    {
        if (data != null) return;
        var body = CharacterAssetData.Read(Path.Combine(folder, "jack.cskin"));
        var assetMaterials = new Material[body.Materials.Length];
        for (var i = 0; i < assetMaterials.Length; i++)
        {
            var material = body.Materials[i];
            // Body base colours are darkened to 88 percent before use.
            var color = new Color(material.Color[0] * .88f, material.Color[1] * .88f, material.Color[2] * .88f, 1);
            var mat = Material(color, Color.black, "Jack_" + material.Name);
            var albedo = Texture(material.Albedo, false); if (albedo != null) mat.SetTexture("_BaseColorMap", albedo);
            var normalMap = Texture(material.Normal, true); if (normalMap != null) { mat.SetTexture("_NormalMap", normalMap); mat.SetFloat("_NormalScale", .7f); mat.EnableKeyword("_NORMALMAP_TANGENT_SPACE"); }
            assetMaterials[i] = mat;
        }
        var bodyMeshes = new Mesh[body.Lods.Length]; var headMeshes = new Mesh[body.Lods.Length];
        for (var level = 0; level < body.Lods.Length; level++)
        {
            // Body vertices take 8 floats each (position, normal, uv); bones and weights take 4
            // entries per vertex.
            var asset = body.Lods[level]; var count = asset.Vertices.Length / 8;
            var v = new Vector3[count]; var n = new Vector3[count]; var uv = new Vector2[count]; var weights = new BoneWeight[count];
            for (var i = 0; i < count; i++)
            {
                v[i] = V(asset.Vertices, i * 8); n[i] = V(asset.Vertices, i * 8 + 3); uv[i] = new(asset.Vertices[i * 8 + 6], asset.Vertices[i * 8 + 7]);
                var o = i * 4; weights[i] = new BoneWeight { boneIndex0 = asset.Bones[o], boneIndex1 = asset.Bones[o + 1], boneIndex2 = asset.Bones[o + 2], boneIndex3 = asset.Bones[o + 3], weight0 = asset.Weights[o], weight1 = asset.Weights[o + 1], weight2 = asset.Weights[o + 2], weight3 = asset.Weights[o + 3] };
            }
            // The same vertex buffers feed two meshes. SkinPartition supplies separate submesh
            // index lists for body and original head, so both deform with the same bones.
            var classified = SkinPartition.Split(body, level);
            // Bind poses are pure translations by the negated bind position, which places each
            // bone with no rest rotation.
            var bind = body.BindPositions.Select(p => Matrix4x4.Translate(-V(p))).ToArray();
            Mesh Build(string name, int[][] indices)
            {
                var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = v, normals = n, uv = uv, boneWeights = weights, bindposes = bind, subMeshCount = indices.Length };
                for (var i = 0; i < indices.Length; i++) mesh.SetTriangles(indices[i], i);
                // Tangents are rebuilt because body materials may use tangent-space normal maps.
                mesh.RecalculateTangents(); mesh.RecalculateBounds();
                return mesh;
            }
            bodyMeshes[level] = Build("JackBodyLOD" + level, classified.Body);
            headMeshes[level] = Build("JackOriginalHeadLOD" + level, classified.Head);
        }
        foreach (var key in new[] { "jack_scare", "pumpkin", "pumpkin_scare" })
        {
            var asset = HeadAssetData.Read(Path.Combine(folder, key + ".jhead"));
            var alternative = new Head { Data = asset, Materials = new Material[asset.Materials.Length], Meshes = new Mesh[asset.Lods.Length] };
            for (var i = 0; i < asset.Materials.Length; i++)
            {
                var m = asset.Materials[i];
                alternative.Materials[i] = Material(new Color(m.Color[0], m.Color[1], m.Color[2], m.Color[3]), new Color(m.Emission[0], m.Emission[1], m.Emission[2]), key + "Material" + i);
            }
            for (var level = 0; level < asset.Lods.Length; level++)
            {
                // Head vertices take 6 floats each (position, normal). They have no uv and no skin
                // weights, since the heads are rigid and follow a single bone.
                var a = asset.Lods[level]; int count = a.Vertices.Length / 6;
                var v = new Vector3[count]; var n = new Vector3[count];
                for (int i = 0; i < count; i++) { v[i] = V(a.Vertices, i * 6); n[i] = V(a.Vertices, i * 6 + 3); }
                var mesh = new Mesh { name = key + "LOD" + level, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = v, normals = n, subMeshCount = a.Indices.Length };
                for (int i = 0; i < a.Indices.Length; i++) mesh.SetTriangles(a.Indices[i], i); mesh.RecalculateBounds(); alternative.Meshes[level] = mesh;
            }
            alternatives.Add(key, alternative);
        }
        data = body; materials = assetMaterials; bodies = bodyMeshes; heads = headMeshes;
        JackPlugin.Log.LogInfo("JACK_SKINS_READY joints=" + body.Parents.Length + " headVariants=3 originalHeadPartitioned=True");
    }
    /// <summary>
    /// Builds one character instance under parent, sharing the loaded meshes and materials. Returns
    /// null after logging if loading or building throws, so callers must handle a missing view.
    /// </summary>
    internal static JackSkinView Create(Transform parent, int variant, float scale)
    {
        try
        {
            Load();
            var root = new GameObject("JackArticulatedVisual").transform; root.SetParent(parent, false);
            // The model is turned 180 degrees about Y relative to parent.
            root.localRotation = Quaternion.Euler(0, 180, 0); root.localScale = Vector3.one * scale;
            var view = new JackSkinView { Root = root, Data = data, Bones = new Transform[data.Parents.Length] };
            for (var i = 0; i < view.Bones.Length; i++)
            {
                // Each bone's parent must already exist, so parent indices must be lower than the
                // child's; a negative index attaches the bone to root.
                var t = new GameObject(data.BoneNames[i]).transform; t.SetParent(data.Parents[i] < 0 ? root : view.Bones[data.Parents[i]], false); t.localPosition = V(data.LocalPositions[i]); view.Bones[i] = t;
            }
            var originalSkull = new GameObject("OriginalSkull"); originalSkull.transform.SetParent(root, false);
            // Three thresholds, so body and head assets may have at most three LOD levels each.
            var lods = new LOD[bodies.Length]; float[] thresholds = { .15f, .055f, .008f };
            GameObject Alternative(string key)
            {
                var source = alternatives[key];
                // Alternative heads are rigid children of bone 5, each with its own LOD group.
                var alternative = new GameObject(key); alternative.transform.SetParent(view.Bones[5], false);
                var headLods = new LOD[source.Meshes.Length];
                for (var level = 0; level < source.Meshes.Length; level++)
                {
                    var child = new GameObject(key + "LOD" + level); child.transform.SetParent(alternative.transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = source.Meshes[level];
                    var renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = source.Data.Lods[level].Materials.Select(i => source.Materials[i]).ToArray();
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    headLods[level] = new LOD(thresholds[level], new Renderer[] { renderer });
                }
                var headGroup = alternative.AddComponent<LODGroup>(); headGroup.SetLODs(headLods); headGroup.size = 1f; headGroup.localReferencePoint = Vector3.zero; return alternative;
            }
            for (var level = 0; level < bodies.Length; level++)
            {
                SkinnedMeshRenderer Renderer(Mesh mesh, Transform parentTransform)
                {
                    var rendererObject = new GameObject(mesh.name); rendererObject.transform.SetParent(parentTransform, false);
                    var renderer = rendererObject.AddComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = mesh; renderer.bones = view.Bones; renderer.rootBone = view.Bones[0]; renderer.quality = SkinQuality.Bone4;
                    renderer.sharedMaterials = data.Lods[level].Materials.Select(i => materials[i]).ToArray();
                    // Fixed local bounds (a 6-unit box centred 1.4 up) keep culling stable
                    // whatever the animated pose.
                    renderer.localBounds = new Bounds(new Vector3(0, 1.4f, 0), new Vector3(6, 6, 6));
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = true;
                    return renderer;
                }
                // The original head renderer sits under OriginalSkull, so hiding that object
                // removes the head at every LOD.
                var rb = Renderer(bodies[level], root); var rh = Renderer(heads[level], originalSkull.transform);
                lods[level] = new LOD(thresholds[level], new Renderer[] { rb, rh });
            }
            var group = root.gameObject.AddComponent<LODGroup>(); group.SetLODs(lods); group.size = 3.4f; group.localReferencePoint = Vector3.up;
            // Variant 0 keeps the original head and the jack_scare head. Variant 1 hides it and
            // uses pumpkin plus pumpkin_scare. Any other variant has no normal head and only
            // pumpkin_scare.
            if (variant == 0) view.OriginalHead = originalSkull; else originalSkull.SetActive(false);
            if (variant == 1) view.Normal = Alternative("pumpkin");
            view.Scare = Alternative(variant == 0 ? "jack_scare" : "pumpkin_scare");
            // Writes an initial idle pose so the model does not appear in bind pose before its
            // first update.
            view.Animate(JackState.Roam, 0, 0, false);
            return view;
        }
        catch (Exception exception) { JackPlugin.Log.LogError("JACK_SKIN_FAILED " + exception); return null; }
    }
    /// <summary>
    /// Destroys every shared asset and clears the statics, so a later Create reloads from disk.
    /// </summary>
    internal static void Dispose()
    {
        if (bodies != null) foreach (var m in bodies.Concat(heads)) UnityEngine.Object.Destroy(m);
        if (materials != null) foreach (var m in materials) UnityEngine.Object.Destroy(m);
        foreach (var alternative in alternatives.Values)
        {
            foreach (var m in alternative.Meshes) UnityEngine.Object.Destroy(m);
            foreach (var m in alternative.Materials) UnityEngine.Object.Destroy(m);
        }
        alternatives.Clear();
        foreach (var texture in textures) UnityEngine.Object.Destroy(texture);
        textures.Clear();
        data = null; heads = bodies = null; materials = null;
    }
}

public sealed class JackWorld
{
    public string Key;
    public int Seed, AreaMask = -1;
    public Transform Root;
    public Vector3[] Waypoints, Arrivals;
    public Vector3 PreferredSpawn;
    public Func<Vector3, bool> Flat;
    public Func<Vector3, bool> Route;
    public Func<PlayerControllerB, bool> Blocked;
    internal bool Generic;
    internal DoorLock[] Doors = Array.Empty<DoorLock>();
    /// <summary>
    /// FNV-1a style 32-bit hash over each UTF-16 character, with unchecked wraparound. A null key
    /// hashes like an empty one, giving the offset basis 2166136261, which is -2128831035 as an
    /// int.
    /// </summary>
    public int KeyHash { get { unchecked { uint h = 2166136261; var text = Key ?? ""; for (int i = 0; i < text.Length; i++) h = (h ^ text[i]) * 16777619; return (int)h; } } }
}

public static class WorldBridge
{
    /// <summary>
    /// Ignores calls missing root, waypoints, flat or route; blocked may be null. Re-registering
    /// the same root with the same seed is a no-op whatever the key, and a null arrivals array
    /// becomes empty.
    /// </summary>
    public static void Register(string key, int seed, Transform root, Vector3[] waypoints, Vector3 preferredSpawn, Vector3[] arrivals, Func<Vector3, bool> flat, Func<Vector3, bool> route, Func<PlayerControllerB, bool> blocked, int areaMask)
    {
        if (root == null || waypoints == null || waypoints.Length == 0 || flat == null || route == null) return;
        if (JackDirector.World != null && JackDirector.World.Root == root && JackDirector.World.Seed == seed) return;
        JackDirector.Begin(new JackWorld { Key = key, Seed = seed, Root = root, Waypoints = waypoints, PreferredSpawn = preferredSpawn, Arrivals = arrivals ?? Array.Empty<Vector3>(), Flat = flat, Route = route, Blocked = blocked, AreaMask = areaMask });
    }
    public static bool IsHolding(PlayerControllerB player) => JackDirector.IsHolding(player);
    /// <summary>
    /// Ends the visit only if the given root matches the active world.
    /// </summary>
    public static void Unregister(Transform root) { if (JackDirector.World != null && JackDirector.World.Root == root) JackDirector.EndVisit(); }
    /// <summary>
    /// Reports inactive with no world, otherwise each actor's status joined by semicolons.
    /// </summary>
    public static string Status => JackDirector.World == null ? "inactive" : string.Join("; ", JackDirector.Actors.Select(a => a.Status));
}

static class JackAudio
{
    internal static AudioClip Chase, Scare, Step;
    internal static void Initialize(MonoBehaviour runtime, string directory)
    {
        // Uses the named track if present, else the stock chase effect.
        string preferred = Path.Combine(directory, "audio", "jack-26-38.wav"); string audio = File.Exists(preferred) ? preferred : Path.Combine(directory, "audio", "effects", "jack-chase.wav");
        // Clips load asynchronously on the given behaviour, so each field stays null until its
        // request finishes.
        runtime.StartCoroutine(Load(audio, c => Chase = c));
        runtime.StartCoroutine(Load(Path.Combine(directory, "audio", "effects", "jack-scare.wav"), c => Scare = c));
        runtime.StartCoroutine(Load(Path.Combine(directory, "audio", "effects", "jack-step.wav"), c => Step = c));
    }
    static System.Collections.IEnumerator Load(string file, Action<AudioClip> receive)
    {
        // A missing or failed file only logs a warning and leaves its clip null.
        if (!File.Exists(file)) { JackPlugin.Log.LogWarning("CIRCUS_JACK_AUDIO_MISSING " + Path.GetFileName(file)); yield break; }
        // The file path is turned into a file URI for the web request, which is disposed when the
        // coroutine ends.
        using var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType.WAV);
        yield return request.SendWebRequest();
        if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success) { JackPlugin.Log.LogWarning("CIRCUS_JACK_AUDIO_FAILED " + request.error); yield break; }
        receive(UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request));
    }
    internal static void Dispose() { foreach (var clip in new AudioClip[] { Chase, Scare, Step }) if (clip != null) UnityEngine.Object.Destroy(clip); Step = Scare = Chase = null; }
}

// Stand-in for UnityEngine (with its AI, Rendering and Networking namespaces): only the members the mod calls,
// plus a frame step and scene set-up for the game's part. It exists only so the mod runs off the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.AI;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Takes effect at once and calls no OnDisable, whereas Unity calls OnDisable and delays
        /// destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            o.destroyed = true;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in g.components.ToArray()) { c.destroyed = true; GameObject.Call(c, "OnDestroy"); }
                g.transform.SetParent(null, true);
                GameObject.all.Remove(g);
            }
            else if (o is Component c) { c.gameObject.components.Remove(c); GameObject.Call(c, "OnDestroy"); }
        }
        public static T[] FindObjectsOfType<T>() => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal readonly List<Component> components = new();
        public readonly Transform transform;
        public int layer;
        public string tag;
        public bool activeSelf = true;
        public GameObject(string name = "GameObject") { this.name = name; transform = new Transform(); transform.gameObject = this; components.Add(transform); all.Add(this); }
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        /// <summary>
        /// Calls Awake only, whereas Unity also runs OnEnable at once and Start before the first
        /// Update; this stub never calls either.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); Call(c, "Awake"); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        internal static void Call(object o, string name)
        {
            var key = (o.GetType(), name);
            if (!methods.TryGetValue(key, out var m)) methods[key] = m = o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(o, null);
        }
        // Stand-in only: destroys every object of the scene and starts the clock again.
        public static void UnloadScene() { foreach (var g in all.ToArray()) if (g.transform.parent is null) Destroy(g); Time.time = Time.unscaledTime = 0; }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        readonly List<IEnumerator> routines = new();
        public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) routines.Add(routine); }
        /// <summary>
        /// Resumes each routine once per frame whatever it yielded, whereas Unity first waits out
        /// yield instructions such as WaitForSeconds.
        /// </summary>
        internal void Resume() => routines.RemoveAll(r => !r.MoveNext());
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime;
        // Stand-in only: one frame of the game loop.
        public static void Step(float delta)
        {
            deltaTime = delta; time += delta; unscaledTime += delta;
            // Runs only Update and coroutines, in the order objects and components were added; a
            // Unity frame also runs FixedUpdate and LateUpdate.
            foreach (var b in GameObject.all.ToArray().SelectMany(g => g.components.ToArray()).OfType<Behaviour>())
                if (!b.destroyed && b.isActiveAndEnabled) { GameObject.Call(b, "Update"); (b as MonoBehaviour)?.Resume(); }
        }
    }

    public sealed class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 position { get => parent is null ? localPosition : parent.TransformPoint(localPosition); set => localPosition = parent is null ? value : parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => parent is null ? localRotation : parent.rotation * localRotation; set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value; }
        public Vector3 TransformPoint(Vector3 p) { var v = localPosition + localRotation * Vector3.Scale(localScale, p); return parent is null ? v : parent.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotation) * ((parent is null ? p : parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot) = (position, rotation);
            parent?.children.Remove(this); parent = p; p?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Transform Find(string path) => path.Split('/').Aggregate(this, (t, n) => t?.children.FirstOrDefault(c => c.name == n));
        public new string name => gameObject.name;
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Vector4 { public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float step) { var d = b - a; return d.magnitude <= step ? b : a + d.normalized * step; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v) { var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q); return new(r.x, r.y, r.z); }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        static Quaternion Axis(float degrees, float x, float y, float z) { var h = degrees * Mathf.Deg2Rad / 2; var s = MathF.Sin(h); return new(x * s, y * s, z * s, MathF.Cos(h)); }
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        public static Quaternion LookRotation(Vector3 forward) { var f = forward.normalized; return Euler(-MathF.Asin(f.y) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0); }
        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        static float Angle(Quaternion a, Quaternion b) => MathF.Acos(Mathf.Min(1, MathF.Abs(Dot(a, b)))) * 2 * Mathf.Rad2Deg;
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t); var d = Dot(a, b);
            if (d < 0) { d = -d; b = new(-b.x, -b.y, -b.z, -b.w); }
            float k0 = 1 - t, k1 = t;
            if (d < .9995f) { var o = MathF.Acos(d); k0 = MathF.Sin(k0 * o) / MathF.Sin(o); k1 = MathF.Sin(t * o) / MathF.Sin(o); }
            var r = new Quaternion(a.x * k0 + b.x * k1, a.y * k0 + b.y * k1, a.z * k0 + b.z * k1, a.w * k0 + b.w * k1);
            var n = MathF.Sqrt(Dot(r, r)); return new(r.x / n, r.y / n, r.z / n, r.w / n);
        }
        public static Quaternion RotateTowards(Quaternion a, Quaternion b, float maxDegrees) { var angle = Angle(a, b); return angle == 0 ? b : Slerp(a, b, maxDegrees / angle); }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;
        public static float Abs(float v) => MathF.Abs(v);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp(float v, float min, float max) => MathF.Max(min, MathF.Min(max, v));
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Exp(float v) => MathF.Exp(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static float MoveTowards(float a, float b, float step) => MathF.Abs(b - a) <= step ? b : a + MathF.Sign(b - a) * step;
    }

    public struct Matrix4x4 { public Vector3 translation; public static Matrix4x4 Translate(Vector3 v) => new() { translation = v }; }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; } public static Color black => new(0, 0, 0); }
    public struct Bounds { public Vector3 center, size; public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; } }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }
    /// <summary>
    /// Every name gives -1 until Names is filled, even Default, which Unity maps to layer 0.
    /// </summary>
    public static class LayerMask { public static readonly string[] Names = new string[32]; public static int NameToLayer(string n) => Array.IndexOf(Names, n); }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Vector3 point; public float distance; }

    public class Collider : Component { public bool enabled = true, isTrigger; }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal Vector3 min => transform.TransformPoint(center - size / 2);
        internal Vector3 max => transform.TransformPoint(center + size / 2);
    }
    public sealed class SphereCollider : Collider { public float radius; public Vector3 center; }
    public sealed class CapsuleCollider : Collider { public float radius, height; public Vector3 center; }
    public sealed class Rigidbody : Component { public bool isKinematic, useGravity = true; }
    public sealed class CharacterController : Collider
    {
        public float height = 2, radius = .5f;
        public Vector3 center;
        public bool isGrounded = true;
        /// <summary>
        /// Moves straight through colliders and leaves isGrounded true, whereas Unity's Move
        /// collides, slides along surfaces and updates isGrounded.
        /// </summary>
        public void Move(Vector3 motion) => transform.position += motion;
    }

    public static class Physics
    {
        // Axis-aligned boxes only: the stand-in scene is built of them.
        static float? Cast(Vector3 o, Vector3 d, float max, int mask, Vector3 grow)
        {
            float? best = null;
            foreach (var box in Solid(mask))
            {
                Vector3 a = box.min, b = box.max;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                for (var i = 0; i < 3; i++)
                {
                    float lo = At(a, i) - At(grow, i), hi = At(b, i) + At(grow, i), s = At(o, i), v = At(d, i);
                    if (Mathf.Abs(v) < 1e-7f) { if (s < lo || s > hi) far = -1; continue; }
                    float t0 = (lo - s) / v, t1 = (hi - s) / v;
                    near = Mathf.Max(near, Mathf.Min(t0, t1)); far = Mathf.Min(far, Mathf.Max(t0, t1));
                }
                // A cast that starts inside a box ignores it, as Unity's do.
                if (near > 0 && near <= far && near <= max && (best == null || near < best)) best = near;
            }
            return best;
        }
        internal static IEnumerable<BoxCollider> Solid(int mask) => Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled && !b.isTrigger && (mask & 1 << b.gameObject.layer) != 0);
        static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        /// <summary>
        /// The query argument is ignored and triggers are never hit. Only BoxColliders count, so
        /// players' controllers and other collider kinds never block, unlike in Unity.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var d = direction.normalized; var t = Cast(origin, d, maxDistance, layerMask, Vector3.zero);
            hit = new RaycastHit { point = origin + d * (t ?? 0), distance = t ?? 0 }; return t != null;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) => Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, query);
        // The capsule is the box grown by the radius and the segment's half extents, swept from its middle.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var h = (point2 - point1) / 2;
            return Cast(point1 + h, direction.normalized, maxDistance, layerMask, new Vector3(Mathf.Abs(h.x) + radius, Mathf.Abs(h.y) + radius, Mathf.Abs(h.z) + radius)) != null;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60, aspect = 16 / 9f;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position); var t = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2) * v.z;
            return new(.5f + v.x / (t * aspect) / 2, .5f + v.y / t / 2, v.z);
        }
    }

    /// <summary>
    /// Always returns a new shader, whereas Unity returns null for a name it cannot find.
    /// </summary>
    public sealed class Shader : Object { public static Shader Find(string name) => new() { name = name }; }
    public sealed class Material : Object
    {
        public readonly Dictionary<string, object> properties = new();
        public readonly HashSet<string> keywords = new();
        public readonly Shader shader;
        public Material(Shader shader) => this.shader = shader;
        public void SetColor(string n, Color v) => properties[n] = v;
        public void SetFloat(string n, float v) => properties[n] = v;
        public void SetVector(string n, Vector4 v) => properties[n] = v;
        public void SetTexture(string n, Texture2D v) => properties[n] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public sealed class Texture2D : Object
    {
        public int width, height, anisoLevel;
        public FilterMode filterMode;
        public bool compressed;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { this.width = width; this.height = height; }
        public void Compress(bool highQuality) => compressed = true;
        /// <summary>
        /// Does nothing, whereas Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
    public static class ImageConversion
    {
        static readonly byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Reads only width and height, big-endian from bytes 16 to 23, so bytes 00 00 02 00 give
        /// width 512. Unity's LoadImage decodes the whole image into the texture.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(png) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19]; tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        int[][] triangles = new int[0][];
        public int subMeshCount { get => triangles.Length; set => Array.Resize(ref triangles, value); }
        /// <summary>
        /// Stores the array as given without checking indices, whereas Unity checks each index
        /// against the vertex count.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles[submesh] = t;
        /// <summary>
        /// Returns the stored array itself, whereas Unity's GetTriangles returns a new copy on each
        /// call.
        /// </summary>
        public int[] GetTriangles(int submesh) => triangles[submesh];
        /// <summary>
        /// Tangents and bounds are never computed here, unlike in Unity.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
    public class Renderer : Component { public Material[] sharedMaterials; public Rendering.ShadowCastingMode shadowCastingMode; public bool receiveShadows; }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public Transform[] bones; public Transform rootBone; public SkinQuality quality; public Bounds localBounds; }
    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; } }
    public sealed class LODGroup : Component { public LOD[] lods; public float size; public Vector3 localReferencePoint; public void SetLODs(LOD[] value) => lods = value; }

    public enum AudioType { WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public sealed class AudioClip : Object { public int channels, frequency, samples; }
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true, loop, isPlaying;
        public float spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500, volume = 1;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public AudioClip clip;
        public readonly List<AudioClip> oneShots = new();
        /// <summary>
        /// isPlaying stays true until Stop, however short the clip, whereas Unity clears it when a
        /// non-looping clip ends. PlayOneShot only records the clip.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c) => oneShots.Add(c);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public Result result;
        public string error;
        internal string uri;
        internal AudioClip clip;
        // Reads a local RIFF/WAVE file in place of the transport.
        public UnityWebRequest SendWebRequest()
        {
            // Completes before returning, whereas Unity's SendWebRequest is asynchronous and
            // returns an operation to await.
            var file = new Uri(uri).LocalPath;
            if (!File.Exists(file)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; return this; }
            var d = File.ReadAllBytes(file);
            if (d.Length < 44 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(d, 8, 4) != "WAVE") { result = Result.DataProcessingError; error = "Not a WAV file"; return this; }
            int channels = BitConverter.ToInt16(d, 22), bits = BitConverter.ToInt16(d, 34);
            // Treats the bytes from 44 on as samples: 88,244 bytes of 16-bit mono give (88,244 -
            // 44) / 2 = 44,100. Unity parses the chunks and decodes the audio, while this clip
            // holds no samples.
            clip = new AudioClip { name = Path.GetFileNameWithoutExtension(file), channels = channels, frequency = BitConverter.ToInt32(d, 24), samples = (d.Length - 44) / Math.Max(1, channels * bits / 8) };
            result = Result.Success; return this;
        }
        public void Dispose() { }
    }
    public static class UnityWebRequestMultimedia { public static UnityWebRequest GetAudioClip(string uri, AudioType type) => new() { uri = uri }; }
    public static class DownloadHandlerAudioClip { public static AudioClip GetContent(UnityWebRequest request) => request.clip; }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; public float distance; }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance }
    public sealed class NavMeshPath { public Vector3[] corners = new Vector3[0]; public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid; }

    public static class NavMesh
    {
        // Walkable is the top face of every solid box of the scene.
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { distance = float.PositiveInfinity };
            foreach (var box in Physics.Solid(-1))
            {
                // areaMask is ignored. A source at (5, 1, 5) over Level's floor lands on (5, 0, 5)
                // at distance 1.
                Vector3 a = box.min, b = box.max, p = new(Mathf.Clamp(source.x, a.x, b.x), b.y, Mathf.Clamp(source.z, a.z, b.z));
                var d = Vector3.Distance(p, source);
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = p, distance = d };
            }
            return hit.distance <= maxDistance;
        }
        internal static bool On(Vector3 p) => SamplePosition(p, out var hit, .1f, -1);
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float radius, height, speed, acceleration, angularSpeed, stoppingDistance;
        public int areaMask = -1;
        public bool autoTraverseOffMeshLink, isStopped;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        Vector3[] corners = new Vector3[0];
        int next;
        public bool hasPath => corners.Length > 0;
        public bool isOnNavMesh => NavMesh.On(transform.position);
        public float remainingDistance { get { var d = 0f; var at = transform.position; for (var i = next; i < corners.Length; i++) { d += Vector3.Distance(at, corners[i]); at = corners[i]; } return d; } }
        /// <summary>
        /// Always succeeds, whereas Unity's Warp returns false when the point is off the NavMesh.
        /// </summary>
        public bool Warp(Vector3 p) { transform.position = p; ResetPath(); return true; }
        /// <summary>
        /// Gives a straight two-corner path that takes no account of walls, and returns false for a
        /// partial one. Unity follows the baked mesh and also returns true for a partial path.
        /// </summary>
        public bool CalculatePath(Vector3 target, NavMeshPath path)
        {
            path.corners = new[] { transform.position, target };
            path.status = NavMesh.On(transform.position) && NavMesh.On(target) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return path.status == NavMeshPathStatus.PathComplete;
        }
        public bool SetPath(NavMeshPath path) { corners = path.corners; next = 1; return true; }
        public void ResetPath() { corners = new Vector3[0]; next = 0; }
        /// <summary>
        /// Walks from corner to corner at full speed and turns at once, whereas Unity's agent
        /// applies acceleration, angularSpeed and avoidance. A step longer than the leg reaches the
        /// corner and carries on with the rest.
        /// </summary>
        void Update()
        {
            if (isStopped || !hasPath || remainingDistance <= stoppingDistance) return;
            var step = speed * Time.deltaTime;
            while (step > 0 && next < corners.Length)
            {
                var to = corners[next] - transform.position; var d = to.magnitude;
                if (to.x * to.x + to.z * to.z > 1e-6f) transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0, to.z));
                transform.position = Vector3.MoveTowards(transform.position, corners[next], step);
                step -= d; if (step >= 0) next++;
            }
        }
    }
}
